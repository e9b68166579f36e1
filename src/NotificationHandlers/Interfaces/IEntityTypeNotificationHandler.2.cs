using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces
{
    public interface IEntityTypeNotificationHandler
    {
        /// <summary>
        /// Determines if this handler can process the given entity type.
        /// </summary>
        /// <param name="entityType">Type of the entity (e.g., "realtime_inspection").</param>
        /// <returns>True if this handler can process the entity type, otherwise false.</returns>
        bool CanHandle(string entityType);
        /// <summary>
        /// A null or empty list means there is nothing to dispatch; messageId lets callers
        /// correlate the message in logs.
        /// </summary>
        Task<List<NotificationDispatcherRequestDto>?> ProcessEventAsync(string messageId, NotificationEventDto request);
    }
}
