/*
 * Turns a safety-alert event into one dispatch request per recipient. ProcessEventAsync picks the
 * template by template ID, or else by event type under the "safety_alerts" entity type. Both paths
 * then parse alertId and orgId, load recipients with contact details, load the alert, resolve
 * variables and fan out. Variables come from alert fields first; context values and a fixed module
 * name fill only declared variables that are still empty. Each recipient gets its own copy of the
 * variables and a single address chosen by the template's channel.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;
public class SafetyAlertsNotificationHandler : IEntityTypeNotificationHandler
{
    private readonly ISafetyAlertsService _safetyAlertsService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private static readonly char[] VariableDelimiters = [',', ';'];
    /// <summary>
    /// This context key also supplies the template variable named by LinkKey, so "alertLink" and
    /// "Link" receive the same context value.
    /// </summary>
    private const string AlertLinkKey = "alertLink";
    private const string EmailFooterKey = "EmailFooter";
    private const string LinkKey = "Link";
    private const string UserNameKey = "UserName";
    private const string TicketModuleNameKey = "TicketModuleName";
    private const string ModuleNameKey = "ModuleName";
    private const string NextModuleNameKey = "NextModuleName";
    private const string ChangesKey = "Changes";
    private const string SafetyAlertsModuleName = "Safety Alerts";

    public SafetyAlertsNotificationHandler(
        ISafetyAlertsService safetyAlertsService,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService)
    {
        _safetyAlertsService = safetyAlertsService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
    }

    /// <summary>
    /// Matches "safety_alerts" after lowercasing and trimming; a null entity type throws.
    /// </summary>
    public bool CanHandle(string entityType) => entityType.ToLower().Trim() == "safety_alerts";

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
    {
        // A template ID takes precedence; the event type is consulted only when no ID is given.
        if (request.TemplateId.HasValue)
            return await HandleTemplateBasedAlertNotificationAsync(messageId, request).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(request.EventType))
            return await HandleEventBasedAlertNotificationAsync(messageId, request).ConfigureAwait(false);

        throw new PermanentOrchestratorException(
            $"Neither TemplateId nor EventType provided for message ID {messageId}.");
    }

    private async Task<List<NotificationDispatcherRequestDto>> HandleTemplateBasedAlertNotificationAsync(
        string messageId,
        NotificationEventDto request)
    {
        // The template is loaded before the context is parsed, so an unknown template ID is
        // reported even when the context is malformed.
        var notificationTemplate = await _notificationTemplatesService
            .GetByTemplateIdAsync(request.TemplateId!.Value)
            .ConfigureAwait(false)
            ?? throw new PermanentOrchestratorException($"No template found for template ID {request.TemplateId} of message ID {messageId}");

        var (orgId, alertId) = ParseContext(messageId, request);
        var recipientUsers = await _usersService
            .GetRecipientsWithDetailsAsync(messageId, orgId, request, notificationTemplate)
            .ConfigureAwait(false);

        if (recipientUsers == null || recipientUsers.Count == 0)
            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");

        // The alert is loaded only after recipients are found, so an event with no recipients
        // fails without an alert lookup.
        var alert = await FetchAlertAsync(messageId, orgId, alertId).ConfigureAwait(false);
        var baseVariableValues = ResolveTemplateVariables(notificationTemplate, alert, request);

        return BuildPerRecipientDispatches(notificationTemplate, recipientUsers, baseVariableValues);
    }

    private async Task<List<NotificationDispatcherRequestDto>> HandleEventBasedAlertNotificationAsync(
        string messageId,
        NotificationEventDto request)
    {
        // This fixed string is passed as the entity type for the template lookup, alongside the
        // event's own event type.
        const string moduleName = "safety_alerts";
        var notificationTemplate = await _notificationTemplatesService
            .GetByEventTypeAndEntityTypeAsync(moduleName, request.EventType!)
            .ConfigureAwait(false)
            ?? throw new PermanentOrchestratorException($"No template found for entity_type='{moduleName}', " +
                                                        $"event_type='{request.EventType}' for message ID {messageId}");

        var (orgId, alertId) = ParseContext(messageId, request);
        var recipientUsers = await _usersService
            .GetRecipientsWithDetailsAsync(messageId, orgId, request, notificationTemplate)
            .ConfigureAwait(false);

        if (recipientUsers == null || recipientUsers.Count == 0)
            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");

        var alert = await FetchAlertAsync(messageId, orgId, alertId).ConfigureAwait(false);
        var baseVariableValues = ResolveTemplateVariables(notificationTemplate, alert, request);

        return BuildPerRecipientDispatches(notificationTemplate, recipientUsers, baseVariableValues);
    }

    /// <summary>
    /// Builds one request per user and drops users who have no address for the template's channel.
    /// If every user is dropped, an empty list is returned rather than an exception.
    /// </summary>
    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo notificationTemplate,
        List<UserDbo> recipientUsers,
        Dictionary<string, string> baseVariableValues)
    {
        var requests = new List<NotificationDispatcherRequestDto>();

        foreach (var recipientUser in recipientUsers)
        {
            // WhatsApp and SMS addresses join country code and number with no separator, so code
            // "44" and number "123456" give "44123456". Any channel other than the three listed
            // yields null, which skips every user.
            string? recipient = notificationTemplate.Channel switch
            {
                NotificationChannel.Email =>
                    string.IsNullOrWhiteSpace(recipientUser.Email) ? null : recipientUser.Email,
                NotificationChannel.Whatsapp =>
                    string.IsNullOrWhiteSpace(recipientUser.WhatsappCountryCode) || string.IsNullOrWhiteSpace(recipientUser.WhatsappNumber)
                        ? null : recipientUser.WhatsappCountryCode + recipientUser.WhatsappNumber,
                NotificationChannel.Sms =>
                    string.IsNullOrWhiteSpace(recipientUser.CountryCode) || string.IsNullOrWhiteSpace(recipientUser.MobileNumber)
                        ? null : recipientUser.CountryCode + recipientUser.MobileNumber,
                _ => null
            };

            if (string.IsNullOrWhiteSpace(recipient))
                continue;

            // Each request gets its own copy, so changing one recipient's variables cannot change
            // another's.
            var variableValues = new Dictionary<string, string>(baseVariableValues);

            // Only TemplateId, Variables and Recipients are set; EventType, Channel and Version
            // keep their defaults here.
            requests.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = notificationTemplate.Id,
                Variables = variableValues,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = [recipient]
                }
            });
        }

        return requests;
    }

    /// <summary>
    /// Holds both camelCase and PascalCase names. Because lookup ignores case, pairs such as
    /// "description" and "Description" collide, and the later entry replaces the earlier one with
    /// the same value. Dates use the "dd-MMM-yyyy hh:mm tt" pattern under the current culture: a
    /// two-digit day, a short month name, a four-digit year and 12-hour time with an AM/PM marker.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(SafetyAlertDbo alert, List<string> fields)
    {
        var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["uid"]            = () => alert.Uid ?? string.Empty,
            ["description"]    = () => alert.Description ?? string.Empty,
            ["state"]          = () => alert.AlertState,
            ["alertTimestamp"] = () => alert.AlertTimestamp?.ToString("dd-MMM-yyyy hh:mm tt") ?? string.Empty,
            ["dueDate"]        = () => alert.DueDate?.ToString("dd-MMM-yyyy hh:mm tt") ?? string.Empty,
            ["reportedBy"]     = () => alert.ReportedByUser?.DisplayName ?? string.Empty,
            ["organisationName"] = () => alert.Organisation?.OrganisationName ?? string.Empty,
            ["siteName"]       = () => alert.Site?.LocationName ?? string.Empty,
            ["categoryName"]   = () => alert.Category?.Name ?? string.Empty,
            ["alertId"]        = () => alert.Id.ToString(),
            // PascalCase template-expected fields
            ["IncidentUId"]    = () => alert.Uid ?? string.Empty,
            ["Site"]           = () => alert.Site?.LocationName ?? string.Empty,
            ["OrganisationName"] = () => alert.Organisation?.OrganisationName ?? string.Empty,
            ["Status"]         = () => alert.AlertState ?? string.Empty,
            ["Description"]    = () => alert.Description ?? string.Empty,
            ["CategoryName"]   = () => alert.Category?.Name ?? string.Empty,
            ["DisplayName"]    = () => alert.ReportedByUser?.DisplayName ?? string.Empty,
        };

        var result = new Dictionary<string, string>();
        foreach (var field in fields)
            result[field] = resolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;

        return result;
    }

    /// <summary>
    /// alertId is read before orgId; non-numeric text makes int.Parse throw its own exception
    /// rather than PermanentOrchestratorException.
    /// </summary>
    private static (int orgId, int alertId) ParseContext(string messageId, NotificationEventDto request)
    {
        var alertIdStr = request.EntityContext.Get("alertId")
            ?? throw new PermanentOrchestratorException($"Missing alertId in context for message ID {messageId}");

        var alertId = int.Parse(alertIdStr);

        var orgIdStr = request.EntityContext.Get("orgId")
            ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");

        var orgId = int.Parse(orgIdStr);

        return (orgId, alertId);
    }

    private async Task<SafetyAlertDbo> FetchAlertAsync(string messageId, int orgId, int alertId)
    {
        var alert = await _safetyAlertsService.GetByIdAsync(orgId, alertId).ConfigureAwait(false);

        return alert ?? throw new PermanentOrchestratorException(
            $"Safety alert ID {alertId} not found for message ID {messageId}");
    }

    /// <summary>
    /// Alert fields are resolved first, then each fallback runs in turn. A fallback only writes to
    /// a declared variable whose value is still null or empty.
    /// </summary>
    private static Dictionary<string, string> ResolveTemplateVariables(
        NotificationTemplatesDbo notificationTemplate,
        SafetyAlertDbo alert,
        NotificationEventDto request)
    {
        var variableValues = new Dictionary<string, string>();

        // With no declared variables the fallbacks are skipped entirely, because each of them
        // needs the variable name in the list.
        if (string.IsNullOrWhiteSpace(notificationTemplate.Variables))
            return variableValues;

        var variableNames = notificationTemplate.Variables
            .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        variableValues = ResolveFields(alert, variableNames);

        // Fill any still-empty template variables from the event context as fallback
        ApplyContextFallback(variableValues, variableNames, AlertLinkKey, request.EntityContext.Get(AlertLinkKey));
        // The context is read under the exact key "EmailFooter".
        ApplyContextFallback(variableValues, variableNames, EmailFooterKey, request.EntityContext.Get(EmailFooterKey));
        // "Link" is read from the alertLink context entry, not from a "Link" entry.
        ApplyContextFallback(variableValues, variableNames, LinkKey, request.EntityContext.Get(AlertLinkKey));
        // Both spellings read the lowercase "description" context entry; they apply only when the
        // alert's own description came back empty.
        ApplyContextFallback(variableValues, variableNames, "description", request.EntityContext.Get("description"));
        ApplyContextFallback(variableValues, variableNames, "Description", request.EntityContext.Get("description"));
        ApplyContextFallback(variableValues, variableNames, UserNameKey, request.EntityContext.Get(UserNameKey));
        ApplyContextFallback(variableValues, variableNames, ChangesKey, request.EntityContext.Get(ChangesKey));
        // Module context is fixed for safety alerts, not taken from the entity context
        ApplyContextFallback(variableValues, variableNames, TicketModuleNameKey, SafetyAlertsModuleName);
        // Module-name variables have no alert resolver, so when a template declares them they
        // always end up as "Safety Alerts".
        ApplyContextFallback(variableValues, variableNames, ModuleNameKey, SafetyAlertsModuleName);
        ApplyContextFallback(variableValues, variableNames, NextModuleNameKey, SafetyAlertsModuleName);

        return variableValues;
    }

    /// <summary>
    /// The name check uses the list's case-sensitive Contains, so a template declaring "link" gets
    /// no fallback for LinkKey.
    /// </summary>
    private static void ApplyContextFallback(
        Dictionary<string, string> variableValues,
        List<string> variableNames,
        string key,
        string? value)
    {
        // Only apply context fallback when template declares this variable
        if (!variableNames.Contains(key))
            return;

        // Keep DB-resolved value if populated
        if (!string.IsNullOrEmpty(variableValues.GetValueOrDefault(key)))
            return;

        // Whitespace-only context values are ignored, so a context value of " " leaves the
        // variable empty.
        if (!string.IsNullOrWhiteSpace(value))
            variableValues[key] = value;
    }
}
