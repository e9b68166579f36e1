/*
 * Turns one incoming notification event into dispatch requests and publishes them. ExecuteAsync
 * picks the first injected handler whose CanHandle accepts the entity type, asks that handler
 * whether the event is obsolete, builds the dispatch requests, and passes them to the dispatch
 * publisher in a single call. An event with no template id, a non-blank event type and a
 * "channels" metadata entry is fanned out. Its channel list is parsed, templates are looked up
 * across alias entity types, and the handler runs once per channel with that channel's template id
 * pinned. Any other event goes to the handler unchanged. A missing handler, bad channel metadata
 * and a fan-out that yields nothing are raised as PermanentOrchestratorException.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Routing.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using Newtonsoft.Json;
using Serilog;

namespace TELMEVO.Notification.Orchestrator.Routing;

public class EventRouter : IEventRouter
{
    private readonly ILogger _logger;
    /// <summary>
    /// Searched in enumeration order, and the first handler whose CanHandle returns true wins, so
    /// when handlers overlap, the order in which they are injected decides.
    /// </summary>
    private readonly IEnumerable<IEntityTypeNotificationHandler> _moduleNotificationHandlers;
    private readonly INotificationDispatchPublisher _notificationDispatchPublisher;
    private readonly INotificationTemplatesService _notificationTemplatesService;

    public EventRouter(
        ILogger logger,
        IEnumerable<IEntityTypeNotificationHandler> moduleNotificationHandlers,
        INotificationDispatchPublisher notificationDispatchPublisher,
        INotificationTemplatesService notificationTemplatesService)
    {
        _logger = logger;
        _moduleNotificationHandlers = moduleNotificationHandlers;
        _notificationDispatchPublisher = notificationDispatchPublisher;
        _notificationTemplatesService = notificationTemplatesService;
    }

    public async Task ExecuteAsync(string messageId, NotificationEventDto request)
    {
        _logger.Information($"Started processing notification for message ID {messageId}");

        _logger.Information($"Looking up the notification handler for message ID {messageId}");
        // Throws PermanentOrchestratorException before any other work when no handler matches, so
        // nothing is checked or published.
        var notificationHandler = GetModuleNotificationHandler(messageId, request.EntityType);

        _logger.Information($"Event handling in process for message ID {messageId}");

        // The staleness check runs before any processing, so an obsolete event ends quietly with
        // no dispatch and no exception.
        if (await notificationHandler.IsObsoleteAsync(messageId, request).ConfigureAwait(false))
        {
            _logger.Information("Dropped obsolete message {MessageId} ({EntityType}, {EventType})",
                messageId, request.EntityType, request.EventType);
            return;
        }

        var dispatchRequests =
            await ProcessEventAsync(messageId, request, notificationHandler).ConfigureAwait(false);
        // The pattern rejects both a null and an empty list; this path only warns and returns
        // normally. The fan-out path never reaches it empty, because it throws instead.
        if (dispatchRequests is not { Count: > 0 })
        {
            _logger.Warning($"No dispatch requests produced for message ID {messageId} " +
                            $"(entity type {request.EntityType}) - nothing will be sent");
            return;
        }

        _logger.Information($"Dispatching {dispatchRequests.Count} notification(s) " +
                            $"for message ID {messageId}");
        // Publishing happens only after every request has been built, so a failure while building
        // leaves nothing published for this message.
        await _notificationDispatchPublisher.DispatchAsync(dispatchRequests).ConfigureAwait(false);

        _logger.Information($"Successfully processed notification for message ID {messageId}");
    }

    /// <summary>
    ///     Processes an event into dispatch requests. A plain event type (no templateId) with a
    ///     "channels" metadata entry fans out across the templates per requested channel. Every other
    ///     event is processed by its handler as it is.
    /// </summary>
    private async Task<List<NotificationDispatcherRequestDto>?> ProcessEventAsync(
        string messageId, NotificationEventDto request, IEntityTypeNotificationHandler notificationHandler)
    {
        // All four conditions must hold. An event that already carries a TemplateId ignores any
        // "channels" entry and takes the plain handler path below.
        if (!request.TemplateId.HasValue
            && !string.IsNullOrWhiteSpace(request.EventType)
            && request.Metadata is not null
            && request.Metadata.TryGetValue("channels", out var requestedChannelsJson))
        {
            // Channels are parsed before templates are queried, so malformed metadata fails
            // without a database round trip.
            var requestedChannels = GetRequestedChannels(messageId, requestedChannelsJson!);
            var channelTemplates = await ResolveTemplatesAsync(request, requestedChannels)
                .ConfigureAwait(false);

            return await BuildChannelDispatchesAsync(
                    _logger, messageId, request, notificationHandler, requestedChannels, channelTemplates)
                .ConfigureAwait(false);
        }

        return await notificationHandler.ProcessEventAsync(messageId, request).ConfigureAwait(false);
    }

    private static List<NotificationChannel> GetRequestedChannels(
        string messageId, string requestedChannelsJson)
    {
        try
        {
            // A JSON literal null becomes an empty list, which the check below then rejects.
            // Newtonsoft accepts integer values for enums even when no member is named for them,
            // which is why each value is also checked with Enum.IsDefined.
            var requestedChannels =
                JsonConvert.DeserializeObject<List<NotificationChannel>>(requestedChannelsJson)
                ?? [];

            // One invalid entry rejects the whole list rather than being dropped from it.
            if (requestedChannels.Count == 0 ||
                requestedChannels.Any(channel => !Enum.IsDefined(typeof(NotificationChannel), channel)))
            {
                throw new PermanentOrchestratorException(
                    "No valid notification channels were requested for message ID " + messageId);
            }

            // Duplicates are removed, so a channel listed twice runs the handler only once.
            return requestedChannels.Distinct().ToList();
        }
        catch (JsonException ex)
        {
            // Malformed JSON or an unrecognised enum name surfaces as a JsonException and is
            // rewrapped as permanent, with the original kept as the inner exception. The
            // PermanentOrchestratorException thrown above is not a JsonException, so it passes
            // through this catch unchanged.
            throw new PermanentOrchestratorException(
                "Invalid notification channels metadata for message ID " + messageId, ex);
        }
    }

    private async Task<List<NotificationTemplatesDbo>> ResolveTemplatesAsync(
        NotificationEventDto request,
        List<NotificationChannel> requestedChannels)
    {
        // request.EntityType must be non-null here, because normalising calls Trim on it.
        var templateEntityTypes = ResolveTemplateEntityTypes(request.EntityType);

        // EventType is known to be non-blank because ProcessEventAsync checked it before calling.
        var templates = await _notificationTemplatesService.GetByEventTypeAndEntityTypesAndChannelsAsync(
            templateEntityTypes, request.EventType!, requestedChannels).ConfigureAwait(false);

        // The result holds at most one template per channel. Templates whose entity type appears
        // earlier in the alias list sort first, and the request's own type is always at index 0.
        // Within the same type, higher versions come first, and DistinctBy keeps the first
        // template for each channel. For a request of "inspections" with email templates
        // "inspection_v2" v3 and "inspections" v1, the v1 template wins because its type ranks
        // first.
        return templates
            .OrderBy(template => templateEntityTypes.FindIndex(entityType =>
                string.Equals(entityType, template.EntityType, StringComparison.OrdinalIgnoreCase)))
            .ThenByDescending(template => template.Version)
            .DistinctBy(template => template.Channel)
            .ToList();
    }

    /// <summary>
    ///     Runs the handler once per channel, pinned to that channel's template. A channel is
    ///     skipped only when it has no template for the event type (logged - a misconfiguration)
    ///     or its handler raises <see cref="PermanentOrchestratorException"/>. Only throws when
    ///     nothing at all could be dispatched.
    /// </summary>
    private static async Task<List<NotificationDispatcherRequestDto>> BuildChannelDispatchesAsync(
        ILogger logger,
        string messageId,
        NotificationEventDto request,
        IEntityTypeNotificationHandler notificationHandler,
        List<NotificationChannel> requestedChannels,
        IReadOnlyCollection<NotificationTemplatesDbo> templates)
    {
        // Collects results from every channel that succeeds; nothing here is published until
        // ExecuteAsync receives the full list.
        var dispatchRequests = new List<NotificationDispatcherRequestDto>();

        foreach (var channel in requestedChannels)
        {
            // ResolveTemplatesAsync already reduced the templates to one per channel, so this
            // finds that channel's only candidate or null.
            var channelTemplate = templates.FirstOrDefault(candidate => candidate.Channel == channel);
            if (channelTemplate is null)
            {
                logger.Warning(
                    "Skip {Channel}: no {EntityType}/{EventType} template ({MessageId})",
                    channel, request.EntityType, request.EventType, messageId);
                continue;
            }

            // A copy is made rather than setting TemplateId on the request itself, so the original
            // stays untouched for the next channel. Only the listed properties carry over, the
            // recipient scope among them, and Metadata is the same instance, "channels" entry
            // included.
            var channelRequest = new NotificationEventDto
            {
                TemplateId = channelTemplate.Id,
                EntityType = request.EntityType,
                EventType = request.EventType,
                ModuleId = request.ModuleId,
                NotifyRoleId = request.NotifyRoleId,
                NotifyUserId = request.NotifyUserId,
                NotifyDynamicActor = request.NotifyDynamicActor,
                EntityContext = request.EntityContext,
                Metadata = request.Metadata,
                ActorContext = request.ActorContext,
                NonTelmevoRecipients = request.NonTelmevoRecipients,
                RecipientScopePolicy = request.RecipientScopePolicy,
                NotificationContext = request.NotificationContext,
                TargetType = request.TargetType
            };

            // Only PermanentOrchestratorException is caught. Any other exception escapes the loop
            // and discards dispatches already built for earlier channels.
            try
            {
                dispatchRequests.AddRange(
                    await notificationHandler.ProcessEventAsync(messageId, channelRequest)
                        .ConfigureAwait(false));
            }
            catch (PermanentOrchestratorException ex)
            {
                logger.Warning(ex, "Skipping channel {Channel} for message {MessageId}", channel,
                    messageId);
            }
        }

        // Reached when every channel was skipped. For example, with two channels requested, one
        // has no template and the other's handler throws a permanent error, so the list is empty
        // and the whole event fails.
        if (dispatchRequests.Count == 0)
        {
            throw new PermanentOrchestratorException(
                $"No notification channel produced a dispatch for entity_type=" +
                $"'{request.EntityType}', event_type='{request.EventType}', " +
                $"channels='{string.Join(", ", requestedChannels)}' " +
                $"for message ID {messageId}");
        }

        return dispatchRequests;
    }

    /// <summary>
    /// Returns the normalised entity type first, followed by its aliases. For example, "
    /// Inspections_V2 " becomes "inspections_v2", giving ["inspections_v2", "inspection_v2",
    /// "inspections"] once the repeat is removed.
    /// </summary>
    private static List<string> ResolveTemplateEntityTypes(string entityType)
    {
        var normalizedEntityType = entityType.Trim().ToLowerInvariant();

        IEnumerable<string> entityTypes = normalizedEntityType switch
        {
            // Inspections have a canonical 'inspection_v2' template, but legacy 'inspections' /
            // 'inspections_v2' rows can still exist in the database, so accept all three.
            "inspection_v2" or "inspections_v2" or "inspections" =>
            [
                normalizedEntityType,
                "inspection_v2",
                "inspections",
                "inspections_v2"
            ],
            "work_permit_v2" or "work_permits_v2" => [normalizedEntityType, "work_permit_v2", "work_permits_v2"],
            _ => [normalizedEntityType]
        };

        // Removes the repeated normalised name, which also appears among the fixed aliases when it
        // is itself one of them.
        return entityTypes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns the first handler whose CanHandle accepts the raw entity type. Otherwise it logs a
    /// warning and throws PermanentOrchestratorException, so the message fails without producing
    /// any dispatch.
    /// </summary>
    private IEntityTypeNotificationHandler GetModuleNotificationHandler(string messageId, string entityType)
    {
        var moduleNotificationHandler =
            _moduleNotificationHandlers.FirstOrDefault(module => module.CanHandle(entityType));

        if (moduleNotificationHandler is not null)
        {
            return moduleNotificationHandler;
        }

        _logger.Warning(
            $"No module handler found to handle" +
            $" entity type {entityType} for message ID {messageId}");

        throw new PermanentOrchestratorException(
            $"No module handler found for" +
            $" entity type {entityType} for message ID {messageId}");
    }
}
