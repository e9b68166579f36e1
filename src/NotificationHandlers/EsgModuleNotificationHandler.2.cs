/*
 * Turns an ESG purchase-created event into one email dispatch request. CanHandle claims the entity
 * type, and ProcessEventAsync accepts only the record-created event type. HandleEsgCreatedAsync
 * then reads the purchase ID from the event context, loads the purchase and the email template for
 * the event type, and builds a single dispatch. Each missing piece ends in a
 * PermanentOrchestratorException.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class EsgModuleNotificationHandler : IEntityTypeNotificationHandler
{
    private readonly IEsgModuleService _esgModuleService;
    private readonly INotificationTemplatesService _notificationTemplatesService;

    public EsgModuleNotificationHandler(
        IEsgModuleService esgModuleService,
        INotificationTemplatesService notificationTemplatesService)
    {
        _esgModuleService = esgModuleService;
        _notificationTemplatesService = notificationTemplatesService;
    }

    public bool CanHandle(string entityType)
    {
        // Matching ignores case and surrounding whitespace, so " ESG " is accepted.
        return entityType.ToLower().Trim() == "esg";
    }

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
        string messageId, NotificationEventDto request)
    {
        // The switch compares the event type exactly, so a differently cased value such as
        // "ESG.Record.Created" falls to the default and throws.
        switch (request.EventType)
        {
            case "esg.record.created":
                return await HandleEsgCreatedAsync(messageId, request).ConfigureAwait(false);
            default:
                throw new PermanentOrchestratorException($"Event type {request.EventType} is not supported for message ID {messageId}.");
        }
    }

    private async Task<List<NotificationDispatcherRequestDto>> HandleEsgCreatedAsync(
        string messageId, NotificationEventDto request)
    {
        // The context must carry esgPurchaseId as integer text. If the key is absent the ??
        // throws; if the text is not an integer, int.Parse throws FormatException instead.
        int esgPurchaseId = int.Parse(
            request.EntityContext.Get("esgPurchaseId") ??
            throw new PermanentOrchestratorException(
                $"Error finding esg purchase ID for event type {request.EventType} of message ID {messageId}"));

        var esgPurchase = await _esgModuleService.GetEsgPurchaseByIdAsync(esgPurchaseId).ConfigureAwait(false) ??
            throw new PermanentOrchestratorException(
                $"Unable to find the ESG purchase record for " +
                $"ID {esgPurchaseId} of message ID {messageId}");

        // The template is always looked up on the Email channel, so the dispatch carries the email
        // template's ID.
        var notificationTemplate = await _notificationTemplatesService
            .GetByEventTypeAndChannelAsync(request.EventType, NotificationChannel.Email)
            .ConfigureAwait(false) ??
            throw new PermanentOrchestratorException(
                $"No email template found for event type {request.EventType} of message ID {messageId}");

        // The result always holds exactly one dispatch. Its only variable is uid, and its
        // recipient list is one fixed literal address.
        return
        [
            new()
            {
                TemplateId = notificationTemplate.Id,
                Variables = new Dictionary<string, string>
                {
                    { "uid", esgPurchase.Uid! }
                },
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients =
                    [
                        "test@sample.com"
                    ]
                }
            }
        ];
    }
}
