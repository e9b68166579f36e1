namespace TELMEVO.Notification.Orchestrator.Publishing.Interfaces;

using TELMEVO.Notification.Orchestrator.Contracts;

/// <summary>
/// Sends an envelope for a failed message to the dead-letter queue.
/// </summary>
public interface INsqDlqPublisher
{
    Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default);
}
