using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Publishing.Interfaces;

/// <summary>
/// Hands built notification requests on for delivery, one call per batch of requests.
/// </summary>
public interface INotificationDispatchPublisher
{
    Task DispatchAsync(List<NotificationDispatcherRequestDto> dispatchRequests, CancellationToken ct = default);
}
