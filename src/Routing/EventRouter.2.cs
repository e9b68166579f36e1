/*
 * Routes one incoming notification event by picking the first registered entity-type handler that
 * accepts the event's entity type, letting it turn the event into processed messages, and then
 * passing those messages to the dispatch publisher. These steps run strictly in that order, and
 * each step is logged with the message ID so one event's trail can be followed. An event whose
 * entity type no handler claims ends in a permanent orchestrator exception before any processing
 * or dispatch happens.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Routing.Interfaces;
using Serilog;

namespace TELMEVO.Notification.Orchestrator.Routing;

public class EventRouter : IEventRouter
{
    private readonly ILogger _logger;
    /// <summary>
    /// Enumeration order matters: when several handlers accept the same entity type, only the first
    /// one found is used.
    /// </summary>
    private readonly IEnumerable<IEntityTypeNotificationHandler> _moduleNotificationHandlers;
    private readonly INotificationDispatchPublisher _notificationDispatchPublisher;

    public EventRouter(
        ILogger logger,
        IEnumerable<IEntityTypeNotificationHandler> moduleNotificationHandlers,
        INotificationDispatchPublisher notificationDispatchPublisher)
    {
        _logger = logger;
        _moduleNotificationHandlers = moduleNotificationHandlers;
        _notificationDispatchPublisher = notificationDispatchPublisher;
    }

    public async Task ExecuteAsync(string messageId, NotificationEventDto request)
    {
        _logger.Information($"Started processing notification for message ID {messageId}");

        _logger.Information($"Looking up the notification handler for message ID {messageId}");
        var moduleNotificationHandler = GetModuleNotificationHandler(messageId, request.EntityType);

        _logger.Information($"Event handling in process for message ID {messageId}");
        var processedMessages =
            await moduleNotificationHandler.ProcessEventAsync(messageId, request).ConfigureAwait(false);

        _logger.Information($"Dispatching the notifications for message ID {messageId}");
        // Runs only after the handler has finished; if ProcessEventAsync throws, nothing is
        // dispatched and the exception reaches the caller.
        await _notificationDispatchPublisher.DispatchAsync(processedMessages).ConfigureAwait(false);

        _logger.Information($"Successfully processed notification for message ID {messageId}");
    }

    private IEntityTypeNotificationHandler GetModuleNotificationHandler(string messageId, string entityType)
    {
        var moduleEventHandler = _moduleNotificationHandlers.FirstOrDefault(m => m.CanHandle(entityType));
        if (moduleEventHandler != null) return moduleEventHandler;

        _logger.Warning($"No module handler found to handle" +
                        $" entity type {entityType} for message ID {messageId}");
        // Throwing instead of returning null means ExecuteAsync never calls into a missing
        // handler.
        throw new PermanentOrchestratorException($"No module handler found for" +
                                                 $" entity type {entityType} for message ID {messageId}");
    }
}
