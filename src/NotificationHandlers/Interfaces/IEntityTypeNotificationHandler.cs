/*
 * Defines the contract each entity handler implements: CanHandle tests an entity type string,
 * ProcessEventAsync turns an event into dispatch requests, and IsObsoleteAsync reports false
 * unless it is overridden.
 */
using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;

public interface IEntityTypeNotificationHandler
{
    bool CanHandle(string entityType);
    Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request);

    /// <summary>
    /// Returns true when the event being processed can no longer affect any member and should be
    /// dropped without being queued for retry. Defaults to false (always retry).
    /// </summary>
    Task<bool> IsObsoleteAsync(string messageId, NotificationEventDto request) => Task.FromResult(false);
}
