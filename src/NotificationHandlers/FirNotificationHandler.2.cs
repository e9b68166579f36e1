/*
 * Builds one dispatch request per recipient for FIR events. HandleAsync parses orgId and firId
 * from the event context, loads the FIR and a template, and asks the users service for recipient
 * users. It hands all of this to BuildPerRecipientDispatches, which resolves template variables
 * once through ResolveFields. It then emits one dispatch per user who has a usable address for the
 * template's channel. Lookup failures and an empty recipient list raise
 * PermanentOrchestratorException, while users without an address are dropped silently.
 */
using Microsoft.Extensions.Logging;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class FirNotificationHandler : IEntityTypeNotificationHandler
{
    /// <summary>
    /// Template variable lists may separate names with commas or semicolons, e.g. "uid;
    /// siteName,viewLink".
    /// </summary>
    private static readonly char[] VariableDelimiters = [',', ';'];

    private readonly IFirService _firService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;

    public FirNotificationHandler(
        IFirService firService,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService)
    {
        _firService = firService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
    }

    public bool CanHandle(string entityType)
    {
        // Accepts the entity type regardless of case or surrounding whitespace.
        return entityType.ToLower().Trim() == "fir";
    }

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
        string messageId, NotificationEventDto request)
    {
        // Every event type is treated alike; unlike the ESG handler there is no event-type switch.
        return await HandleAsync(messageId, request).ConfigureAwait(false);
    }

    // Fetches the FIR + template, resolves recipients with their user details, and produces one
    // dispatch per recipient.
    private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(
        string messageId, NotificationEventDto request)
    {
        var (orgId, firId) = ParseContext(messageId, request);
        var fir = await FetchFirAsync(messageId, orgId, firId).ConfigureAwait(false);
        // FetchTemplateAsync prefers the request's TemplateId and falls back to the event type
        // only when there is none, looked up on the Email channel.
        var notificationTemplate = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

        // Find users that should receive this notification based on template metadata + event context.
        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(
            messageId, orgId, request, notificationTemplate).ConfigureAwait(false);

        // Only an empty user list is a permanent failure. Users who turn out to have no address
        // for the channel do not trigger it; if all of them lack one, the method returns an empty
        // list.
        if (recipientUsers == null || recipientUsers.Count == 0)
        {
            throw new PermanentOrchestratorException(
                "No recipient addresses found for message ID " + messageId);
        }

        // Missing context values become empty strings, so ResolveFields always gets non-null
        // inputs for viewLink, emailFooter and description.
        var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
        var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;
        var contextDescription = request.EntityContext.Get("description") ?? string.Empty;
        return BuildPerRecipientDispatches(notificationTemplate, recipientUsers, fir, viewLink, emailFooter, contextDescription);
    }

    // Per-recipient dispatch — each recipient gets their own dispatch with their address under
    // `Recipients.ToRecipients`. Template variables are resolved once and reused across the
    // fan-out iterations.
    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        FirDbo fir,
        string viewLink,
        string emailFooter,
        string contextDescription)
    {
        // Resolve template variables once and reuse across recipients.
        var templateVariables = new Dictionary<string, string>();
        // A blank Variables column leaves the shared dictionary empty, so each dispatch then
        // carries only DisplayName and UserName.
        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            var fields = template.Variables
                .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            templateVariables = ResolveFields(fir, fields, viewLink, emailFooter, contextDescription);
        }

        var result = new List<NotificationDispatcherRequestDto>();
        foreach (var user in recipientUsers)
        {
            // Pull the channel-matching address off the user:
            //   Email      → user.Email
            //   Whatsapp   → WhatsappCountryCode + WhatsappNumber
            //   Sms        → CountryCode + MobileNumber
            // Recipients without a usable address are skipped.
            var address = template.Channel switch
            {
                NotificationChannel.Email =>
                    string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
                NotificationChannel.Whatsapp =>
                    string.IsNullOrWhiteSpace(user.WhatsappCountryCode) ||
                    string.IsNullOrWhiteSpace(user.WhatsappNumber)
                        ? null
                        : user.WhatsappCountryCode + user.WhatsappNumber,
                NotificationChannel.Sms =>
                    string.IsNullOrWhiteSpace(user.CountryCode) ||
                    string.IsNullOrWhiteSpace(user.MobileNumber)
                        ? null
                        : user.CountryCode + user.MobileNumber,
                _ => null
            };
            // Skipped users produce no dispatch, so the returned list can be shorter than
            // recipientUsers, or empty.
            if (string.IsNullOrWhiteSpace(address))
                continue;

            // DisplayName / UserName carry the resolved recipient's display name. Both keys are
            // stamped from the same user so the substitution stays self-consistent.
            var dispatchVariables = new Dictionary<string, string>(templateVariables)
            {
                ["DisplayName"] = user.DisplayName ?? string.Empty,
                ["UserName"]    = user.DisplayName ?? string.Empty
            };

            // Each dispatch gets its own copy of the shared variables, so one user's names never
            // leak into another's dispatch. The added keys replace template-resolved entries only
            // when the spelling matches exactly, because that copy compares keys case-sensitively.
            // Event type, channel and version come from the template, so a template fetched by ID
            // decides which address field is used above.
            result.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = template.Id,
                EventType = template.EventType,
                Channel = template.Channel,
                Version = template.Version,
                Variables = dispatchVariables,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = [address]
                }
            });
        }
        return result;
    }

    /// <summary>
    /// Maps each requested field name to its value. Resolvers are looked up case-insensitively and
    /// run only for requested fields, while result keys keep the template's spelling. For "UID,
    /// foo" the result is {"UID": fir.Uid or empty, "foo": empty}; a repeated name is resolved
    /// again and overwrites the same key.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        FirDbo fir,
        List<string> fields,
        string viewLink,
        string emailFooter,
        string contextDescription)
    {
        var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["uid"]            = () => fir.Uid ?? string.Empty,
            ["description"]    = () => contextDescription ?? string.Empty,
            ["state"]          = () => fir.FirState,
            ["firTimestamp"]   = () =>
            {
                // A FIR without a timestamp yields an empty string instead of a formatted date.
                if (!fir.FirTimestamp.HasValue)
                    return string.Empty;

                var local = fir.FirTimestamp.Value;
                var tzCode = fir.Organisation?.Timezone?.TimezoneCode;
                // The stored timestamp is treated as UTC and shifted into the organisation's
                // timezone when one is configured. FindSystemTimeZoneById interprets the code
                // against the host's timezone data.
                if (!string.IsNullOrEmpty(tzCode))
                {
                    try
                    {
                        var tz = TimeZoneInfo.FindSystemTimeZoneById(tzCode);
                        local = TimeZoneInfo.ConvertTimeFromUtc(local, tz);
                    }
                    catch
                    {
                        // Unrecognised timezone codes pass through as UTC.
                    }
                }

                // Gives a two-digit day, abbreviated month name, four-digit year and 12-hour time
                // with an AM/PM designator. Month names and designators follow the current
                // culture.
                return local.ToString("dd-MMM-yyyy hh:mm tt");
            },
            ["reportedBy"]     = () => fir.CreatedByUser?.DisplayName ?? string.Empty,
            ["organisationName"] = () => fir.Organisation?.OrganisationName ?? string.Empty,
            ["siteName"]       = () => fir.Site?.LocationName ?? string.Empty,
            ["categoryName"]   = () => fir.Category?.Name ?? string.Empty,
            ["viewLink"]       = () => viewLink,
            ["emailFooter"]    = () => emailFooter
        };

        var result = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            // Fields with no resolver still appear in the result, mapped to an empty string.
            result[field] = resolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;
        }
        return result;
    }

    // Parses firId + orgId out of the event context. Both are required — without them we can't
    // even look up the FIR, and recipient resolution needs orgId too.
    private static (int OrgId, int FirId) ParseContext(string messageId, NotificationEventDto request)
    {
        var firIdStr = request.EntityContext.Get("firId")
            ?? throw new PermanentOrchestratorException(
                $"Missing firId in context for message ID {messageId}");
        // If the value is present but not integer text, int.Parse throws FormatException, not
        // PermanentOrchestratorException.
        var firId = int.Parse(firIdStr);

        var orgIdStr = request.EntityContext.Get("orgId")
            ?? throw new PermanentOrchestratorException(
                $"Missing orgId in context for message ID {messageId}");
        var orgId = int.Parse(orgIdStr);

        // The tuple puts orgId first, matching how HandleAsync deconstructs it.
        return (orgId, firId);
    }

    private async Task<FirDbo> FetchFirAsync(string messageId, int orgId, int firId)
    {
        // Both IDs are passed to the lookup, and a null result becomes a permanent failure naming
        // the FIR and message IDs.
        var fir = await _firService.GetByIdAsync(orgId, firId).ConfigureAwait(false);
        return fir ?? throw new PermanentOrchestratorException(
            $"FIR ID {firId} not found for message ID {messageId}");
    }

    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string? eventType)
    {
        if (templateId.HasValue)
        {
            var byId = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
            return byId ?? throw new PermanentOrchestratorException(
                $"No template found for ID {templateId.Value}, message ID {messageId}");
        }

        // Reached only when no TemplateId was supplied; the event-type lookup is fixed to the
        // Email channel.
        if (!string.IsNullOrWhiteSpace(eventType))
        {
            var byEvent = await _notificationTemplatesService
                .GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email)
                .ConfigureAwait(false);
            return byEvent ?? throw new PermanentOrchestratorException(
                $"No email template found for event type {eventType}, message ID {messageId}");
        }

        // With neither a template ID nor a non-blank event type, there is nothing to look up.
        throw new PermanentOrchestratorException(
            $"No template or event type provided for message ID {messageId}");
    }
}
