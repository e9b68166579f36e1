using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

// Handles events where EntityType == "audit_v2".
//
// Responsibilities (in order):
//   1. Parse auditId + orgId from the flat EntityContext dictionary.
//   2. Load the full audit aggregate from the DB.
//   3. Load the notification template: by the templateId on the message when present,
//      otherwise the email template for the event type.
//   4. Ask UsersService for the recipients of this event.
//   5. Resolve template variable values from literal system data and the context values
//      passed with the request.
//   6. Emit one NotificationDispatcherRequestDto per resolved recipient (per-recipient payload).
//
// Not handled here: trigger decision (ProcessingTaskService) and throttling (ProcessingExecutionService).
public class AuditV2NotificationHandler : IEntityTypeNotificationHandler
{
    /// <summary>
    /// Template variable lists may be separated by commas, semicolons or a mix, e.g. "AuditName;
    /// site,AuditDate".
    /// </summary>
    private static readonly char[] VariableDelimiters = [',', ';'];

    private readonly IAuditV2Service _auditV2Service;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;

    public AuditV2NotificationHandler(
        IAuditV2Service auditV2Service,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService)
    {
        _auditV2Service = auditV2Service;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, e.g. " AUDIT_V2 " is accepted; a null
    /// entityType throws.
    /// </summary>
    public bool CanHandle(string entityType) =>
        entityType.ToLower().Trim() == "audit_v2";

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
        string messageId,
        NotificationEventDto request)
    {
        return await HandleAsync(messageId, request).ConfigureAwait(false);
    }

    private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(
        string messageId,
        NotificationEventDto request)
    {
        // Each step below throws PermanentOrchestratorException on missing data, so later lookups
        // never see an unparsed or absent id.
        var (orgId, auditId) = ParseContext(messageId, request);

        var audit = await FetchAuditAsync(messageId, orgId, auditId).ConfigureAwait(false);

        // Loaded before recipients because the recipient lookup takes the template as input.
        var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(messageId, orgId, request, template).ConfigureAwait(false);
        // An empty recipient list is treated as permanent, so the message is not expected to
        // succeed on retry.
        if (recipientUsers == null || recipientUsers.Count == 0)
        {
            throw new PermanentOrchestratorException(
                $"No recipient addresses found for message ID {messageId}");
        }

        // Build one dispatch per resolved recipient, each addressed to that recipient only.
        // The literal values are identical for every recipient (they come from the context,
        // not the user record), so they are read once here.
        var viewLink    = request.EntityContext.Get("viewLink")    ?? string.Empty;
        // Absent context keys become empty strings so the template still renders rather than
        // failing.
        var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;
        var auditName   = request.EntityContext.Get("auditName")   ?? string.Empty;

        return BuildPerRecipientDispatches(template, recipientUsers, audit, viewLink, emailFooter, auditName);
    }

    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        AuditV2Dbo audit,
        string viewLink,
        string emailFooter,
        string auditName)
    {
        // Pre-compute literal variables once — identical for every recipient
        Dictionary<string, string> literalVars = [];
        // A template with no variables still produces dispatches, each with an empty Variables
        // dictionary.
        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            var templateFieldNames = template.Variables
                .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // Every dispatch shares this one dictionary instance, so mutating Variables on one
            // request changes it for all recipients of this event.
            literalVars = ResolveFields(audit, templateFieldNames, viewLink, emailFooter, auditName);
        }

        var dispatches = new List<NotificationDispatcherRequestDto>();
        foreach (var user in recipientUsers)
        {
            // Select the contact address relevant to this template's channel.
            // For SMS and Whatsapp the full international number is stored in two parts
            // (CountryCode + MobileNumber / WhatsappCountryCode + WhatsappNumber) —
            // they are concatenated here so the receiver gets a single address string.
            string recipientEmail = template.Channel switch
            {
                NotificationChannel.Email    => string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
                NotificationChannel.Whatsapp => (string.IsNullOrWhiteSpace(user.WhatsappCountryCode) || string.IsNullOrWhiteSpace(user.WhatsappNumber))
                                                    ? null : user.WhatsappCountryCode + user.WhatsappNumber,
                NotificationChannel.Sms      => (string.IsNullOrWhiteSpace(user.CountryCode) || string.IsNullOrWhiteSpace(user.MobileNumber))
                                                    ? null : user.CountryCode + user.MobileNumber,
                _                            => null
            };

            // Recipients with no usable address for the channel are dropped silently, so the
            // returned list may be empty even though recipientUsers was not.
            if (!string.IsNullOrWhiteSpace(recipientEmail))
            {
                dispatches.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId  = template.Id,
                    EventType   = template.EventType,
                    Channel     = template.Channel,
                    Version     = template.Version,
                    Variables   = literalVars,
                    Recipients = new NotificationRecipientDto
                    {
                        ToRecipients = [recipientEmail]
                    }
                });
            }
            // If the user has no contact address for this channel, skip.
        }

        return dispatches;
    }

    /// <summary>
    /// Resolves template field values from literal system data:
    ///   - AuditUID                                                 → audit.Uid
    ///   - AuditName                                                → audit name from the context (passed in)
    ///   - AuditDate                                                → audit.StartDate in the organisation's timezone, formatted as dd-MMM-yyyy
    ///   - site                                                     → audit.Site location name
    ///   - Auditviewlink                                            → view URL from the context (passed in)
    ///   - emailFooter                                              → footer from the context (passed in)
    /// Any other field resolves to an empty string.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        AuditV2Dbo audit,
        List<string> fields,
        string viewLink,
        string emailFooter,
        string auditName)
    {
        // Getters are lambdas so only the fields the template asks for are computed; the timezone
        // lookup runs only when AuditDate is listed.
        var literals = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            // audit.Uid is the Guid string used in view/share URLs
            ["AuditUID"]     = () => audit.Uid ?? string.Empty,
            ["AuditName"]    = () => auditName,
            ["AuditDate"]    = () =>
            {
                if (!audit.StartDate.HasValue) return string.Empty;
                var utc = audit.StartDate.Value;
                // A missing Organisation, Timezone or code leaves the date in UTC; only a
                // non-empty code triggers a lookup.
                var tzCode = audit.Organisation?.Timezone?.TimezoneCode;
                if (!string.IsNullOrEmpty(tzCode))
                {
                    try
                    {
                        var tz = TimeZoneInfo.FindSystemTimeZoneById(tzCode);
                        // The zone id is looked up with the platform's time zone store, so the
                        // same code may resolve on one OS and throw on another; any exception is
                        // swallowed and the UTC value is formatted instead.
                        utc = TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
                    }
                    catch { /* fall back to UTC if timezone code is invalid */ }
                }
                // The month abbreviation follows the current thread culture, e.g. a start of
                // 2024-03-05 22:30 UTC in a zone at UTC+2 formats as 06-Mar-2024.
                return utc.ToString("dd-MMM-yyyy");
            },
            ["site"]         = () => audit.Site?.LocationName ?? string.Empty,
            // These two are not properties of the audit — they are passed through
            // the notification context payload.
            ["Auditviewlink"] = () => viewLink,
            ["emailFooter"]   = () => emailFooter
        };

        var result = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            // Keys keep the spelling used in the template's Variables list, so "auditname" stays
            // "auditname" in the output even though the lookup ignores case. A name listed twice
            // just overwrites itself with the same value.
            result[field] = literals.TryGetValue(field, out var getter)
                ? getter()
                : string.Empty;
        }


        return result;
    }

    private static (int orgId, int auditId) ParseContext(
        string messageId,
        NotificationEventDto request)
    {
        // auditId and orgId arrive as top-level string fields of the context
        var auditId = request.EntityContext.Get("auditId")
                           ?? throw new PermanentOrchestratorException(
                               $"Missing auditId in context for message ID {messageId}");
        // int.Parse throws FormatException or OverflowException on a non-numeric or out-of-range
        // value, which is not a PermanentOrchestratorException.
        var parsedAuditId = int.Parse(auditId);

        var orgId = request.EntityContext.Get("orgId")
                    ?? throw new PermanentOrchestratorException(
                        $"Missing orgId in context for message ID {messageId}");
        // Same parsing rule as auditId; auditId is parsed first, so a bad auditId is reported even
        // when orgId is also bad.
        var parsedOrgId = int.Parse(orgId);

        return (parsedOrgId, parsedAuditId);
    }

    private async Task<AuditV2Dbo> FetchAuditAsync(string messageId, int orgId, int auditId)
    {
        var audit = await _auditV2Service.GetByIdAsync(orgId, auditId).ConfigureAwait(false);
        return audit ?? throw new PermanentOrchestratorException($"Audit ID {auditId} not found for message ID {messageId}");
    }

    /// <summary>
    /// Loads the notification template:
    ///   - When the message carries a template ID, that template is used
    ///   - Otherwise the email template for the event type is used
    /// Throws when no template can be found.
    /// </summary>
    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(
        string messageId, int? templateId, string? eventType)
    {
        // If template ID is in the message, always use it — no fallback to event type
        if (templateId.HasValue)
        {
            var template = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException(
                $"No template found for ID {templateId.Value}, message ID {messageId}");
        }

        // Fallback: resolve the email template for the event type.
        if (!string.IsNullOrWhiteSpace(eventType))
        {
            // Without a template ID the channel is always Email, so SMS and WhatsApp templates are
            // reachable only by explicit ID.
            var template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(
                eventType, NotificationChannel.Email).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException(
                $"No email template found for event type {eventType}, message ID {messageId}");
        }

        // Reached only when the message has neither a template ID nor a non-blank event type.
        throw new PermanentOrchestratorException(
            $"No template or event type provided for message ID {messageId}");
    }
}
