/*
 * Turns inspection events into one dispatch request addressed to all resolved recipients.
 * ProcessEventAsync picks a template either by the request's TemplateId or by the event type under
 * the fixed "inspections" entity type. Both paths then parse orgId and the inspection ID from the
 * context, fetch recipient addresses and load the inspection. They resolve the template's variable
 * list through ResolveTemplateVariables and ResolveFields. Missing data at any step raises
 * PermanentOrchestratorException before a dispatch is returned.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class InspectionV2NotificationHandler : IEntityTypeNotificationHandler
{
    // Constants
    private const string InspectionV2EntityType = "inspection_v2";
    /// <summary>
    /// CanHandle accepts all three entity-type spellings after trimming and lowercasing.
    /// </summary>
    private const string InspectionsV2EntityType = "inspections_v2";
    private const string InspectionsEntityType = "inspections";

    // Context Keys
    private const string InspectionIdKey = "inspectionId";
    /// <summary>
    /// Fallback context key, read only when inspectionId is absent.
    /// </summary>
    private const string InspectionV2IdKey = "inspectionV2Id";
    private const string OrgIdKey = "orgId";

    // Template Variable Keys
    private const string InspectionLinkKey = "inspectionLink";
    private const string EmailFooterKey = "emailFooter";
    /// <summary>
    /// Names both the context key read for the user name and a template variable.
    /// </summary>
    private const string UserNameKey = "userName";

    private readonly IInspectionV2Service _inspectionV2Service;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;

    /// <summary>
    /// Template variable lists may be separated by commas or semicolons.
    /// </summary>
    private static readonly char[] VariableDelimiters = [',', ';'];

    public InspectionV2NotificationHandler(
        IInspectionV2Service inspectionV2Service,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService)
    {
        _inspectionV2Service = inspectionV2Service;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
    }

    public bool CanHandle(string entityType)
    {
        // Blank input is rejected up front, before any normalization.
        if (string.IsNullOrWhiteSpace(entityType))
        {
            return false;
        }

        var normalized = NormalizeEntityType(entityType);
        // Example: " Inspections " normalizes to "inspections" and is accepted; "inspection" is
        // not.
        return normalized == InspectionV2EntityType ||
               normalized == InspectionsV2EntityType ||
               normalized == InspectionsEntityType;
    }

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
        string messageId,
        NotificationEventDto request)
    {
        // Route to appropriate handler based on whether we have a template ID or event type
        if (request.TemplateId.HasValue)
        {
            return await HandleTemplateBasedNotificationAsync(messageId, request).ConfigureAwait(false);
        }

        // Reached only without a TemplateId. A request carrying both is routed by template ID, and
        // its event type plays no part in the lookup.
        if (!string.IsNullOrWhiteSpace(request.EventType))
        {
            return await HandleEventBasedNotificationAsync(messageId, request).ConfigureAwait(false);
        }

        throw new PermanentOrchestratorException(
            $"Neither TemplateId nor EventType provided for message ID {messageId}.");
    }

    /// <summary>
    /// Template path: a TemplateId that finds no template is a permanent failure; the remaining
    /// steps mirror HandleEventBasedNotificationAsync.
    /// </summary>
    private async Task<List<NotificationDispatcherRequestDto>> HandleTemplateBasedNotificationAsync(
        string messageId,
        NotificationEventDto request)
    {
        // Fetch template
        var notificationTemplate = await _notificationTemplatesService
            .GetByTemplateIdAsync(request.TemplateId!.Value).ConfigureAwait(false) ??
            throw new PermanentOrchestratorException(
                $"No template found for template ID {request.TemplateId} of message ID {messageId}");

        // Parse context and resolve recipients based on template metadata + event context
        var (orgId, inspectionId) = ParseContext(messageId, request);
        // The template is fetched before the context is parsed. Recipients are resolved before the
        // inspection is loaded, so an empty recipient list fails without any inspection lookup.
        var recipients = await _usersService.GetRecipientsAsync(
            messageId,
            orgId,
            request,
            notificationTemplate).ConfigureAwait(false);

        if (recipients == null || recipients.Count == 0)
        {
            throw new PermanentOrchestratorException(
                "No recipient addresses found for message ID " + messageId);
        }

        // Fetch inspection and resolve template variables
        var inspection = await FetchInspectionAsync(messageId, orgId, inspectionId).ConfigureAwait(false);
        // Context values are read inside ResolveTemplateVariables, and only when the template
        // declares variables.
        var templateVariables = ResolveTemplateVariables(notificationTemplate, inspection, request);

        // Build notification dispatcher request
        return
        [
            new()
            {
                // Unlike the FIR handler, all recipients share one dispatch, so values such as the
                // user name are the same for everyone on it.
                TemplateId = notificationTemplate.Id,
                Variables = templateVariables,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = recipients
                }
            }
        ];
    }

    /// <summary>
    /// Event path: the template is looked up under the constant "inspections" entity type,
    /// whichever accepted spelling the event arrived with.
    /// </summary>
    private async Task<List<NotificationDispatcherRequestDto>> HandleEventBasedNotificationAsync(
        string messageId,
        NotificationEventDto request)
    {
        // Fetch template using entity type and event type
        var notificationTemplate = await _notificationTemplatesService
            .GetByEventTypeAndEntityTypeAsync(InspectionsEntityType, request.EventType!).ConfigureAwait(false) ??
            throw new PermanentOrchestratorException(
                $"No template found for entity_type='{InspectionsEntityType}', " +
                $"event_type='{request.EventType}' for message ID {messageId}");

        // Parse context and resolve recipients based on template metadata + event context
        var (orgId, inspectionId) = ParseContext(messageId, request);
        var recipients = await _usersService.GetRecipientsAsync(
            messageId,
            orgId,
            request,
            notificationTemplate).ConfigureAwait(false);

        if (recipients == null || recipients.Count == 0)
        {
            throw new PermanentOrchestratorException(
                "No recipient addresses found for message ID " + messageId);
        }

        // Fetch inspection and resolve template variables
        var inspection = await FetchInspectionAsync(messageId, orgId, inspectionId).ConfigureAwait(false);
        var templateVariables = ResolveTemplateVariables(notificationTemplate, inspection, request);

        // Build notification dispatcher request
        return
        [
            new()
            {
                // The result again holds a single dispatch, with the recipient list passed on as
                // the users service returned it.
                TemplateId = notificationTemplate.Id,
                Variables = templateVariables,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = recipients
                }
            }
        ];
    }

    /// <summary>
    /// Resolvers are keyed case-insensitively and invoked only for requested fields; result keys
    /// keep the template's spelling, and unknown names map to empty. Several aliases share one
    /// value, e.g. "state", "status" and "inspectionState" all return InspectionState. For "Status;
    /// foo" the result is {"Status": state or empty, "foo": empty}.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        InspectionV2Dbo inspection,
        List<string> fields,
        string inspectionLink,
        string emailFooter,
        string userName)
    {
        // inspectionName falls back from the category name to the UID, then to empty.
        // departmentName and assetName always resolve to empty. createdOn is formatted as stored,
        // with no timezone conversion, unlike the FIR timestamp.
        var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            // Inspection identifiers
            ["uid"] = () => inspection.Uid ?? string.Empty,
            ["inspectionUid"] = () => inspection.Uid ?? string.Empty,
            ["inspectionName"] = () => inspection.Category?.Name ?? inspection.Uid ?? string.Empty,
            ["inspectionType"] = () => inspection.Category?.Name ?? string.Empty,
            ["type"] = () => inspection.Category?.Name ?? string.Empty,

            // Status and state
            ["state"] = () => inspection.InspectionState ?? string.Empty,
            ["inspectionState"] = () => inspection.InspectionState ?? string.Empty,
            ["status"] = () => inspection.InspectionState ?? string.Empty,

            // People
            ["initiatedBy"] = () => inspection.InitiatedByUser?.DisplayName ?? string.Empty,
            ["reportedBy"] = () => inspection.InitiatedByUser?.DisplayName ?? string.Empty,
            ["createdBy"] = () => inspection.InitiatedByUser?.DisplayName ?? string.Empty,

            // Dates
            ["createdOn"] = () => inspection.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt"),

            // Location and context
            ["organisationName"] = () => inspection.Organisation?.OrganisationName ?? string.Empty,
            ["siteName"] = () => inspection.Site?.LocationName ?? string.Empty,
            ["categoryName"] = () => inspection.Category?.Name ?? string.Empty,
            ["departmentName"] = () => string.Empty,
            ["assetName"] = () => string.Empty,

            // IDs
            [InspectionIdKey] = () => inspection.Id.ToString(),

            // Links and footers
            [InspectionLinkKey] = () => inspectionLink,
            ["link"] = () => inspectionLink, // Alias for common usage
            [EmailFooterKey] = () => emailFooter,

            // User context
            [UserNameKey] = () => userName,
            ["UserName"] = () => userName // PascalCase variant
        };

        var result = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            // Names with no resolver still appear in the result, mapped to empty strings; a
            // repeated name overwrites its own entry.
            result[field] = resolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;
        }
        return result;
    }

    private static Dictionary<string, string> ResolveTemplateVariables(
        NotificationTemplatesDbo notificationTemplate,
        InspectionV2Dbo inspection,
        NotificationEventDto request)
    {
        var variables = new Dictionary<string, string>();

        // Without a variable list, the context is never read and an empty dictionary is returned.
        if (string.IsNullOrWhiteSpace(notificationTemplate.Variables))
        {
            return variables;
        }

        // Resolve context values with name consistent with variables
        var inspectionLink = request.EntityContext.Get(InspectionLinkKey) ?? string.Empty;
        var emailFooter = request.EntityContext.Get(EmailFooterKey) ?? string.Empty;
        // userName prefers the context value, then the inspection initiator's display name, then
        // empty.
        var userName = request.EntityContext.Get(UserNameKey) ?? inspection.InitiatedByUser?.DisplayName ?? string.Empty;

        // Example: "inspectionLink, userName;state" splits into three trimmed names, and empty
        // pieces from doubled delimiters are dropped.
        var fields = notificationTemplate.Variables
            .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        variables = ResolveFields(inspection, fields, inspectionLink, emailFooter, userName);

        return variables;
    }

    private static (int OrgId, int InspectionId) ParseContext(string messageId, NotificationEventDto request)
    {
        // The inspectionId key wins over inspectionV2Id when both exist; if neither is present,
        // the request fails permanently.
        var inspectionIdStr = request.EntityContext.Get(InspectionIdKey)
            ?? request.EntityContext.Get(InspectionV2IdKey)
            ?? throw new PermanentOrchestratorException(
                $"Missing inspectionId in context for message ID {messageId}");
        // For non-integer text, int.Parse throws FormatException rather than
        // PermanentOrchestratorException.
        var inspectionId = int.Parse(inspectionIdStr);

        var orgIdStr = request.EntityContext.Get(OrgIdKey)
            ?? throw new PermanentOrchestratorException(
                $"Missing orgId in context for message ID {messageId}");
        var orgId = int.Parse(orgIdStr);

        // Returns orgId first, to match the callers' deconstruction order.
        return (orgId, inspectionId);
    }

    private async Task<InspectionV2Dbo> FetchInspectionAsync(string messageId, int orgId, int inspectionId)
    {
        var inspection = await _inspectionV2Service.GetByIdAsync(orgId, inspectionId).ConfigureAwait(false);
        // A missing inspection is a permanent failure whose message carries both the inspection
        // and message IDs.
        return inspection ?? throw new PermanentOrchestratorException(
            $"Inspection V2 ID {inspectionId} not found for message ID {messageId}");
    }

    private static string NormalizeEntityType(string entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType))
        {
            return string.Empty;
        }

        // Trims and lowercases, using the current culture, before CanHandle compares against the
        // constants.
        return entityType.Trim().ToLower();
    }
}
