/*
 * Publishing contract that takes a whole batch of single-channel dispatch requests in one call,
 * with an optional cancellation token.
 */
using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Publishing.Interfaces
{
    public interface INotificationDispatchPublisher
    {
        /// <summary>
        /// Dispatches a list of notification requests across the internal channel pipeline.
        /// </summary>
        Task DispatchAsync(List<NotificationDispatcherRequestDto> dispatchRequests, CancellationToken ct = default);
    }
}
