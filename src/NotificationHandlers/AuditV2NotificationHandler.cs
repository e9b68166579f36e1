/*
 * Turns audit_v2 events into dispatch requests. It reads the organisation and audit ids from the
 * event context, loads the audit and a template, asks the users service for recipients, and
 * resolves template variables from audit fields whose dates are shown in the organisation's time
 * zone. Push templates go through the push dispatch builder, while email, SMS and WhatsApp
 * templates become one request per recipient who has a contact for that channel. IsObsoleteAsync
 * is a separate check that drops reminders whose audit is gone, has left its queued states, or has
 * had the reminded date moved. AuditV2ReminderRules holds that policy and also supplies the
 * DueDate value.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using System.Globalization;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class AuditV2NotificationHandler : IEntityTypeNotificationHandler
{
    private readonly IAuditV2Service _auditV2Service;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private readonly INotificationVariableResolver _notificationVariableResolver;
    private readonly IPushDispatchBuilder _pushDispatchBuilder;

    public AuditV2NotificationHandler(
        IAuditV2Service auditV2Service,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService,
        INotificationVariableResolver notificationVariableResolver,
        IPushDispatchBuilder pushDispatchBuilder)
    {
        _auditV2Service = auditV2Service;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _notificationVariableResolver = notificationVariableResolver;
        _pushDispatchBuilder = pushDispatchBuilder;
    }

    public bool CanHandle(string entityType)
    {
        // The type is lowered and trimmed before comparing, so " Audit_V2 " also matches.
        return entityType.ToLower().Trim() == "audit_v2";
    }

    public async Task<List<NotificationDispatcherRequestDto>?> ProcessEventAsync(
        string messageId,
        NotificationEventDto request)
    {
        return await HandleAsync(messageId, request).ConfigureAwait(false);
    }

    public async Task<bool> IsObsoleteAsync(string messageId, NotificationEventDto request)
    {
        // Only the before and after reminder types can go stale; every other event is kept without
        // loading the audit.
        if (!AuditV2ReminderRules.IsReminder(request.EventType))
        {
            return false;
        }

        (int orgId, int auditId) = ParseContext(messageId, request);
        AuditV2Dbo? audit = await _auditV2Service.GetByIdAsync(orgId, auditId).ConfigureAwait(false);

        // A deleted audit makes the reminder obsolete here, whereas HandleAsync would throw a
        // permanent exception for the same case.
        return audit == null || AuditV2ReminderRules.IsStale(audit, request.EntityContext, request.EventType);
    }

    private async Task<List<NotificationDispatcherRequestDto>?> HandleAsync(
        string messageId,
        NotificationEventDto request)
    {
        (int orgId, int auditId) = ParseContext(messageId, request);

        // The audit is loaded before the template, so a missing audit is reported even when the
        // template is also missing.
        AuditV2Dbo audit = await FetchAuditAsync(messageId, orgId, auditId).ConfigureAwait(false);
        NotificationTemplatesDbo template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

        // The audit's site and id are passed so the users service can narrow recipients to that
        // audit.
        List<UserDbo>? recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(
            messageId,
            orgId,
            request,
            template,
            siteId: audit.SiteId,
            recordId: audit.Id).ConfigureAwait(false);

        if (recipientUsers == null || recipientUsers.Count == 0)
        {
            // An empty recipient list under a restricted scope is a valid outcome and yields no
            // dispatches; without a scope it is a permanent failure.
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return new List<NotificationDispatcherRequestDto>();
            }
            else
            {
                throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
            }
        }

        // The template's event type, not the request's, decides whether a DueDate value is added.
        Dictionary<string, string> variableValues =
            _notificationVariableResolver.Resolve(audit, template, request, BuildAuditValues(audit, request.EntityContext, template.EventType));

        if (template.Channel == NotificationChannel.Push)
        {
            // Push templates skip the per-contact lookup below, so users without an email or phone
            // can still be reached.
            return await BuildPushDispatchesAsync(messageId, orgId, template, recipientUsers, variableValues, request).ConfigureAwait(false);
        }

        return BuildPerRecipientDispatches(template, recipientUsers, request, variableValues);
    }

    private async Task<List<NotificationDispatcherRequestDto>?> BuildPushDispatchesAsync(
        string messageId,
        int orgId,
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        Dictionary<string, string> variableValues,
        NotificationEventDto request)
    {
        // Without a DisplayName variable every user shares the same text, so one batched build
        // call is enough.
        if (!ListsVariable(template, "DisplayName"))
        {
            return await _pushDispatchBuilder.BuildAsync(messageId, orgId, template, recipientUsers, variableValues, request).ConfigureAwait(false);
        }

        var dispatches = new List<NotificationDispatcherRequestDto>();
        // Each distinct user gets a separate build call, so each push carries that user's own name
        // and a user listed twice is sent one push.
        foreach (UserDbo user in recipientUsers.DistinctBy(user => user.Id))
        {
            // The shared dictionary is copied so one user's name never leaks into another user's
            // dispatch.
            var userVariables = new Dictionary<string, string>(variableValues)
            {
                ["DisplayName"] = user.DisplayName ?? string.Empty,
            };

            dispatches.AddRange(await _pushDispatchBuilder
                .BuildAsync(messageId, orgId, template, new List<UserDbo>(1) { user }, userVariables, request)
                .ConfigureAwait(false));
        }

        return dispatches;
    }

    private static bool ListsVariable(NotificationTemplatesDbo template, string name)
    {
        // Names may be separated by commas or semicolons and match in any case; for example
        // "AuditName; displayname" lists DisplayName.
        return (template.Variables ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        NotificationEventDto request,
        Dictionary<string, string> variableValues)
    {
        bool isEmail = template.Channel == NotificationChannel.Email;
        // Attachment details come from the event metadata and are attached only to email
        // dispatches.
        string? attachmentUrl = isEmail ? request.Metadata?.GetValueOrDefault("attachmentUrl") : null;
        string? attachmentFilename = isEmail ? request.Metadata?.GetValueOrDefault("attachmentFilename") : null;

        var dispatches = new List<NotificationDispatcherRequestDto>();
        foreach (UserDbo user in recipientUsers)
        {
            // Users without a usable contact for this channel are skipped, so the result can be
            // empty even with recipients present.
            string? contact = ResolveContact(template.Channel, user);
            if (string.IsNullOrWhiteSpace(contact))
            {
                continue;
            }

            var userVariables = new Dictionary<string, string>(variableValues)
            {
                ["DisplayName"] = user.DisplayName ?? string.Empty,
            };

            // Each request has exactly one To recipient, and the subject is rendered with that
            // user's variables.
            dispatches.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = template.Id,
                EventType = template.EventType,
                Channel = template.Channel,
                Version = template.Version,
                Subject = TemplateTextRenderer.Replace(template.Subject, userVariables),
                Variables = userVariables,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = new List<string> { contact },
                },
                AttachmentUrl = attachmentUrl,
                AttachmentFilename = attachmentFilename,
            });
        }

        return dispatches;
    }

    private static string? ResolveContact(NotificationChannel channel, UserDbo user)
    {
        // A non-blank DirectAddress is returned as it is for every channel. Otherwise any channel
        // not listed yields null, so its users are skipped by the caller.
        return !string.IsNullOrWhiteSpace(user.DirectAddress) ? user.DirectAddress : channel switch
        {
            NotificationChannel.Email => NullIfBlank(user.Email),
            NotificationChannel.Whatsapp => JoinPhone(user.WhatsappCountryCode, user.WhatsappNumber),
            NotificationChannel.Sms => JoinPhone(user.CountryCode, user.MobileNumber),
            _ => null,
        };
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string? JoinPhone(string? countryCode, string? number)
    {
        // Both parts are required and are joined with no separator; for example country code "+91"
        // and number "9876543210" give "+919876543210".
        return string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(number)
            ? null
            : countryCode + number;
    }

    /// <summary>
    /// Public and static so the same audit values can be built without a handler instance.
    /// </summary>
    public static Dictionary<string, string> BuildAuditValues(AuditV2Dbo audit, EntityContextDto context, string? eventType = null)
    {
        DateTime? startDate = ToOrganisationTime(audit, audit.StartDate);

        var values = new Dictionary<string, string>
        {
            ["AuditUID"] = audit.Uid ?? string.Empty,
            ["AuditName"] = context.Get("auditName") ?? string.Empty,
            ["AuditDate"] = FormatDate(startDate, "dd-MMM-yyyy"),
            ["AuditDateTime"] = FormatDate(startDate, "dd-MMM-yyyy hh:mm:ss tt"),
            ["AuditEndDate"] = FormatDate(ToOrganisationTime(audit, audit.EndDate), "dd-MMM-yyyy"),
            ["site"] = audit.Site?.LocationName ?? string.Empty,
            ["Auditviewlink"] = context.Get("viewLink") ?? string.Empty,
            ["emailFooter"] = context.Get("emailFooter") ?? string.Empty,
            ["reportLink"] = context.Get("reportLink") ?? string.Empty,
        };

        // IsReminder is false for null, so the non-null assertion on eventType below cannot pass
        // null into DueDate.
        if (AuditV2ReminderRules.IsReminder(eventType))
        {
            // The reminded date gets the full date and time, unlike AuditDate, which shows the day
            // only.
            values["DueDate"] = FormatDate(ToOrganisationTime(audit, AuditV2ReminderRules.DueDate(audit, eventType!)), "dd-MMM-yyyy hh:mm:ss tt");
        }

        return values;
    }

    /// <summary>
    /// Audit dates are stored as UTC wall-clock values; they are shown in the
    /// audit's organisation timezone. The time is converted only for display.
    /// </summary>
    private static DateTime? ToOrganisationTime(AuditV2Dbo audit, DateTime? utc)
    {
        string? timezoneCode = audit.Organisation?.Timezone?.TimezoneCode;
        // With no date, or no organisation time zone, the stored UTC value is returned unchanged.
        if (!utc.HasValue || string.IsNullOrEmpty(timezoneCode))
        {
            return utc;
        }

        try
        {
            // The code is looked up as a system time zone id, so the ids the host recognises
            // decide which codes convert.
            return TimeZoneInfo.ConvertTimeFromUtc(utc.Value, TimeZoneInfo.FindSystemTimeZoneById(timezoneCode));
        }
        catch (TimeZoneNotFoundException)
        {
            // An unknown zone code falls back to showing the UTC value.
            return utc;
        }
    }

    private static string FormatDate(DateTime? value, string pattern)
    {
        // The invariant culture keeps month names and the AM/PM marker in English whatever the
        // host culture is; a null date becomes an empty string.
        return value?.ToString(pattern, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static (int orgId, int auditId) ParseContext(string messageId, NotificationEventDto request)
    {
        // A missing id throws a permanent exception, but a non-numeric id makes int.Parse throw a
        // FormatException instead.
        string auditIdStr = request.EntityContext.Get("auditId") ?? throw new PermanentOrchestratorException($"Missing auditId in context for message ID {messageId}");
        int auditId = int.Parse(auditIdStr);
        string orgIdStr = request.EntityContext.Get("orgId") ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");
        int orgId = int.Parse(orgIdStr);
        return (orgId, auditId);
    }

    private async Task<AuditV2Dbo> FetchAuditAsync(string messageId, int orgId, int auditId)
    {
        AuditV2Dbo? audit = await _auditV2Service.GetByIdAsync(orgId, auditId).ConfigureAwait(false);
        // A missing audit is permanent, since retrying the same message would find nothing again.
        return audit ?? throw new PermanentOrchestratorException($"Audit ID {auditId} not found for message ID {messageId}");
    }

    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string eventType)
    {
        // An explicit template id takes priority over the event type.
        if (templateId.HasValue)
        {
            NotificationTemplatesDbo? template = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
        }

        if (!string.IsNullOrWhiteSpace(eventType))
        {
            // Without a template id, only the email template for the event type is looked up.
            NotificationTemplatesDbo? template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException($"No email template found for event type {eventType}, message ID {messageId}");
        }

        throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
    }
}

/// <summary>
/// Policy for the audit reminders sent before the start and after the end of an audit:
/// an already-queued reminder is discarded once its audit moves.
/// </summary>
internal static class AuditV2ReminderRules
{
    /// <summary>
    /// Event types are compared ignoring case, so these constants also match upper-case variants.
    /// </summary>
    public const string BeforeEventType = "audit_v2_reminder_before";
    public const string AfterEventType = "audit_v2_reminder_after";

    /// <summary>Smallest difference treated as the audit having moved.</summary>
    private const double SameMomentToleranceSeconds = 1;

    public static bool IsReminder(string? eventType)
    {
        return IsBefore(eventType) || IsAfter(eventType);
    }

    /// <summary>Date reminded about: start date for "before", end date for "after".</summary>
    public static DateTime? DueDate(AuditV2Dbo audit, string eventType)
    {
        // An unknown event type yields null, which BuildAuditValues then formats as an empty
        // string.
        if (IsBefore(eventType))
        {
            return audit.StartDate;
        }

        return IsAfter(eventType) ? audit.EndDate : null;
    }

    /// <summary>
    /// A reminder is stale when the audit left the states it was queued for, or when the date
    /// being reminded about has moved to a different moment than it was when queued.
    /// </summary>
    public static bool IsStale(AuditV2Dbo audit, EntityContextDto context, string? eventType)
    {
        // A state change makes a reminder stale even when its date is unchanged.
        if (HasLeftOpenStates(audit, context))
        {
            return true;
        }

        // Every type other than "before" is checked against the end date.
        return IsBefore(eventType)
            ? HasMoved(context.Get("scheduledStartDate"), audit.StartDate)
            : HasMoved(context.Get("scheduledEndDate"), audit.EndDate);
    }

    /// <summary>
    /// Uses the state types valid when queued, falling back to the single scheduled state type;
    /// the audit has left them when its current state is none of them.
    /// </summary>
    private static bool HasLeftOpenStates(AuditV2Dbo audit, EntityContextDto context)
    {
        // The list of valid states takes priority; the single scheduled state is used only when
        // that list is absent.
        string? openStateIds = context.Get("validStateTypeIds") ?? context.Get("scheduledStateTypeId");
        if (string.IsNullOrWhiteSpace(openStateIds))
        {
            // No recorded states means nothing to compare, so the state check never marks the
            // reminder stale.
            return false;
        }

        // For example, with "3, 5" queued and the audit now in state 4, the audit has left its
        // states and the reminder is stale.
        return !openStateIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(audit.AuditStateTypeId.ToString(CultureInfo.InvariantCulture));
    }

    private static bool HasMoved(string? scheduled, DateTime? current)
    {
        // A queued date without an offset is read as UTC, and one with an offset is converted to
        // UTC.
        if (!DateTime.TryParse(scheduled, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime queued))
        {
            // Nothing to compare against: keep the reminder.
            return false;
        }

        // The date being cleared after queuing counts as moved.
        if (current == null)
        {
            return true;
        }

        // The stored value is relabelled as UTC rather than converted, matching how audit dates
        // are stored.
        DateTime currentUtc = DateTime.SpecifyKind(current.Value, DateTimeKind.Utc);
        // For example, queued 10:00:00 against a current 10:00:00.5 differs by 0.5 s and is kept;
        // 10:00:01 differs by 1 s and is stale.
        return Math.Abs((queued - currentUtc).TotalSeconds) >= SameMomentToleranceSeconds;
    }

    private static bool IsBefore(string? eventType) => string.Equals(eventType, BeforeEventType, StringComparison.OrdinalIgnoreCase);

    private static bool IsAfter(string? eventType) => string.Equals(eventType, AfterEventType, StringComparison.OrdinalIgnoreCase);
}
