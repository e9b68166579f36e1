/*
 * Handles esg events, of which only esg.record.created is supported. It reads the purchase id from
 * the event context, loads the purchase and the email template for the event type, adds the
 * purchase uid to the resolved variables, and returns a dispatch request for each recipient found
 * for the purchase's organisation, location and id. Any other event type, a missing id, a missing
 * purchase, a missing template or no recipients for an unrestricted scope ends in a
 * PermanentOrchestratorException, so such messages are not retried.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Helpers;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

/// <summary>
/// Handler for esg to manage the notification
/// requirements from receipt to distribution.
/// </summary>
public class EsgModuleNotificationHandler : IEntityTypeNotificationHandler
{
    private readonly IEsgModuleService _esgModuleService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly INotificationVariableResolver _notificationVariableResolver;
    private readonly IUsersService _usersService;

    public EsgModuleNotificationHandler(
        IEsgModuleService esgModuleService,
        INotificationTemplatesService notificationTemplatesService,
        INotificationVariableResolver notificationVariableResolver,
        IUsersService usersService)
    {
        _esgModuleService = esgModuleService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _notificationVariableResolver = notificationVariableResolver;
    }

    public bool CanHandle(string entityType)
    {
        // The type is lowered and trimmed before comparing, so " ESG " also matches.
        return entityType.ToLower().Trim() == "esg";
    }

    public async Task<List<NotificationDispatcherRequestDto>?> ProcessEventAsync(
        string messageId,
        NotificationEventDto request)
    {
        // The event type is matched exactly, so a different case counts as unsupported.
        return request.EventType switch
        {
            "esg.record.created" => await HandleEsgCreatedAsync(messageId, request).ConfigureAwait(false),
            _ => throw new PermanentOrchestratorException($"Event type {request.EventType} is not supported for message ID {messageId}.")
        };
    }

    private async Task<List<NotificationDispatcherRequestDto>?> HandleEsgCreatedAsync(string messageId, NotificationEventDto request)
    {
        // A missing id throws a permanent exception, but a non-numeric id makes int.Parse throw a
        // FormatException instead.
        int esgPurchaseId = int.Parse(request.EntityContext.Get("esgPurchaseId") ?? throw
                new PermanentOrchestratorException($"Error finding esg purchase ID for event type {request.EventType} of message ID {messageId}"));

        EsgPurchaseDbo? esgPurchase = await _esgModuleService.GetEsgPurchaseByIdAsync(esgPurchaseId).ConfigureAwait(false) ?? throw
            new PermanentOrchestratorException($"Unable to find the ESG purchase record for " +
            $"ID {esgPurchaseId} of message ID {messageId}");

        // Only the email-channel template for the event type is looked up, regardless of any
        // template id on the event.
        NotificationTemplatesDbo? template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(request.EventType, NotificationChannel.Email).ConfigureAwait(false) ?? throw
            new PermanentOrchestratorException($"No email template found for event type {request.EventType} of message ID {messageId}");


        // The uid is passed as an extra value for the resolver to merge into the template
        // variables.
        Dictionary<string, string> values = new Dictionary<string, string> { { "uid", esgPurchase.Uid ?? string.Empty } };
        Dictionary<string, string> variableValues = _notificationVariableResolver.Resolve(esgPurchase, template, request, values);

        var recipients = await _usersService.GetRecipientsWithDetailsAsync(
            messageId, esgPurchase.OrganisationId, request, template,
            siteId: esgPurchase.LocationId, recordId: esgPurchase.Id).ConfigureAwait(false);
        // An empty result is a quiet no-op only when the request's recipient scope is restricted.
        if (recipients == null || recipients.Count == 0)
        {
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return [];
            }

            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
        }

        return RecipientDispatchBuilder.Build(template, recipients, variableValues);
    }
}
