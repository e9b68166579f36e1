using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Publishing.Interfaces
{
    /// <summary>
    /// Pushes failed messages to the dead letter queue topic.
    /// </summary>
    public interface INsqDlqPublisher
    {
        /// <summary>
        /// Publishes a dead letter envelope to the DLQ topic so operators can
        /// investigate or replay messages that could not be processed.
        /// </summary>
        /// <param name="envelope">The envelope containing the failed message and error context.</param>
        /// <param name="ct">Cancellation token.</param>
        Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default);
    }
}
