/*
 * Turns an investigation event into one dispatch request that carries every recipient address at
 * once. HandleAsync reads orgId and investigationId from the event context, loads the
 * investigation and then a template, and fetches recipients using that template. It then fills the
 * template's declared variables from the investigation and four context values. A missing context
 * key, investigation, template or recipient list raises PermanentOrchestratorException.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;
public class InvestigationNotificationHandler : IEntityTypeNotificationHandler
{
    private readonly IInvestigationService _investigationService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    /// <summary>
    /// Variable lists in a template may mix commas and semicolons, for example "uid;
    /// state,siteName".
    /// </summary>
    private static readonly char[] VariableDelimiters = [',', ';'];

    public InvestigationNotificationHandler(
        IInvestigationService investigationService,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService)
    {
        _investigationService = investigationService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
    }

    /// <summary>
    /// The entity type is lowercased and trimmed first, so " Investigation " matches; a null entity
    /// type throws instead of returning false.
    /// </summary>
    public bool CanHandle(string entityType) => entityType.ToLower().Trim() == "investigation";

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
        => await HandleAsync(messageId, request).ConfigureAwait(false);

    private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(string messageId, NotificationEventDto request)
    {
        // Context parsing runs before any service call, so an event without IDs fails without
        // touching the investigation or template stores.
        var (orgId, investigationId) = ParseContext(messageId, request);

        var investigation = await FetchInvestigationAsync(messageId, orgId, investigationId).ConfigureAwait(false);
        var template      = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

        // Recipient lookup takes the resolved template, so it has to run after FetchTemplateAsync.
        var recipients = await _usersService.GetRecipientsAsync(messageId, orgId, request, template).ConfigureAwait(false);

        // A null or empty recipient list is treated as a permanent failure rather than producing a
        // request with nobody to send to.
        if (recipients == null || recipients.Count == 0)
            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");

        // Absent context values become empty strings, so the variable dictionary never holds null
        // for these four fields.
        var viewLink             = request.EntityContext.Get("viewLink")           ?? string.Empty;
        var emailFooter          = request.EntityContext.Get("emailFooter")        ?? string.Empty;
        var incidentDescription  = request.EntityContext.Get("incidentDescription") ?? string.Empty;
        var incidentDateTime     = request.EntityContext.Get("incidentDateTime")    ?? string.Empty;

        // All recipients share a single request, so the result list always has exactly one
        // element.
        return
        [
            BuildDispatchRequest(template, recipients, investigation,
                viewLink, emailFooter, incidentDescription, incidentDateTime)
        ];
    }

    private static NotificationDispatcherRequestDto BuildDispatchRequest(
        NotificationTemplatesDbo template,
        List<string> recipients,
        InvestigationDbo investigation,
        string viewLink,
        string emailFooter,
        string incidentDescription,
        string incidentDateTime)
    {
        var variableValues = new Dictionary<string, string>();

        // A template with no declared variables still produces a request, just with an empty
        // Variables dictionary.
        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            // RemoveEmptyEntries with TrimEntries turns "uid, ,state;" into ["uid", "state"].
            var variableNames = template.Variables
                .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            variableValues = ResolveFields(investigation, variableNames,
                viewLink, emailFooter, incidentDescription, incidentDateTime);
        }

        return new NotificationDispatcherRequestDto
        {
            TemplateId = template.Id,
            EventType  = template.EventType,
            Channel    = template.Channel,
            Version    = template.Version,
            Variables  = variableValues,
            Recipients = new NotificationRecipientDto { ToRecipients = recipients }
        };
    }

    /// <summary>
    /// Resolvers are lambdas, so only fields the template names are evaluated. Lookup ignores case,
    /// but result keys keep the template's spelling, and unknown names map to an empty string:
    /// fields ["UID", "foo"] give { "UID": the investigation UID, "foo": "" }.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        InvestigationDbo investigation,
        List<string> fields,
        string viewLink,
        string emailFooter,
        string incidentDescription,
        string incidentDateTime)
    {
        var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["uid"]                 = () => investigation.InvestigationUid   ?? string.Empty,
            ["state"]               = () => investigation.InvestigationState ?? string.Empty,
            ["organisationName"]    = () => investigation.Organisation?.OrganisationName ?? string.Empty,
            ["siteName"]            = () => investigation.Site?.LocationName            ?? string.Empty,
            ["categoryName"]        = () => investigation.Category?.Name                ?? string.Empty,
            ["viewLink"]            = () => viewLink,
            ["emailFooter"]         = () => emailFooter,
            ["incidentDescription"] = () => incidentDescription,
            ["incidentDateTime"]    = () => incidentDateTime,
        };

        var result = new Dictionary<string, string>();
        foreach (var field in fields)
            result[field] = resolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;

        return result;
    }

    /// <summary>
    /// investigationId is read before orgId, so an event missing both reports the investigation ID.
    /// int.Parse throws its own format or overflow exception on non-numeric text, not
    /// PermanentOrchestratorException.
    /// </summary>
    private static (int orgId, int investigationId) ParseContext(string messageId, NotificationEventDto request)
    {
        var investigationIdStr = request.EntityContext.Get("investigationId")
            ?? throw new PermanentOrchestratorException($"Missing investigationId in context for message ID {messageId}");

        var investigationId = int.Parse(investigationIdStr);

        var orgIdStr = request.EntityContext.Get("orgId")
            ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");

        var orgId = int.Parse(orgIdStr);

        return (orgId, investigationId);
    }

    private async Task<InvestigationDbo> FetchInvestigationAsync(string messageId, int orgId, int investigationId)
    {
        var investigation = await _investigationService
            .GetByIdAsync(orgId, investigationId)
            .ConfigureAwait(false);

        return investigation
            ?? throw new PermanentOrchestratorException(
                $"Investigation ID {investigationId} not found for message ID {messageId}");
    }

    /// <summary>
    /// A template ID wins over the event type. The event-type lookup is limited to the email
    /// channel, and with neither present the event fails permanently.
    /// </summary>
    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string? eventType)
    {
        if (templateId.HasValue)
        {
            var t = await _notificationTemplatesService
                .GetByTemplateIdAsync(templateId.Value)
                .ConfigureAwait(false);

            return t
                ?? throw new PermanentOrchestratorException(
                    $"No template found for ID {templateId.Value}, message ID {messageId}");
        }

        if (!string.IsNullOrWhiteSpace(eventType))
        {
            var t = await _notificationTemplatesService
                .GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email)
                .ConfigureAwait(false);

            return t
                ?? throw new PermanentOrchestratorException(
                    $"No email template found for event type {eventType}, message ID {messageId}");
        }

        throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
    }
}
