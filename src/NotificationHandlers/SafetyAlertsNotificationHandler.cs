/*
 * Turns a safety_alerts notification event into a list of dispatch requests, one per recipient
 * contact or whatever the push builder returns. ProcessEventAsync picks a template either by
 * explicit template ID or by event type. Both paths then parse orgId and alertId from the event
 * context, load the alert and its recipients, and read a page flag before filling template
 * variables. Variable values come first from alert fields, then from event-context values, then
 * from fixed module-name defaults, and finally pass through the injected variable resolver. Most
 * failures raise PermanentOrchestratorException, but a scope-restricted request with no recipients
 * yields an empty list.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

/// <summary>
/// Handles NSQ notification events for safety_alerts.
/// Resolves alert, recipients, and template, then builds NotificationDispatcherRequestDto.
/// </summary>
public class SafetyAlertsNotificationHandler : IEntityTypeNotificationHandler
{
    /// <summary>
    /// These are variable names a template may list. ApplyContextFallback and ApplyContextValue
    /// match them against the template's list with case-sensitive List.Contains, so a template
    /// spelling such as userName would not receive the UserName context value.
    /// </summary>
    private const string AlertLinkKey = "alertLink";
    private const string EmailFooterKey = "EmailFooter";
    private const string LinkKey = "Link";
    private const string UserNameKey = "UserName";
    private const string TicketModuleNameKey = "TicketModuleName";
    private const string ModuleNameKey = "ModuleName";
    private const string NextModuleNameKey = "NextModuleName";
    private const string ChangesKey = "Changes";
    private const string DepartmentKey = "Department";
    private const string SectionKey = "Section";
    private const string AssignedToKey = "AssignedTo";
    private const string AssignedToSectionInchargeKey = "AssignedToSectionIncharge";
    private const string AssignedToDsoKey = "AssignedToDso";
    private const string AssignedToAsoKey = "AssignedToAso";
    /// <summary>
    /// Fixed default for TicketModuleName, ModuleName and NextModuleName, used when neither the
    /// alert fields nor the context supplied a value.
    /// </summary>
    private const string SafetyAlertsModuleName = "Safety Alerts";
    /// <summary>
    /// Shown as the reporter name for anonymous alerts instead of the reporting user's display
    /// name.
    /// </summary>
    private const string AnonymousReporterName = "Anonymous";
    /// <summary>
    /// These two keys are read from the event context and are also registered as alert-field
    /// resolvers; a non-blank context value overrides the alert value.
    /// </summary>
    private const string DescriptionKey = "description";
    private const string DueDateKey = "dueDate";

    /// <summary>
    /// Injected collaborators are stored without null checks, so a null dependency surfaces only
    /// when the path that uses it runs.
    /// </summary>
    private readonly ISafetyAlertsService _safetyAlertsService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private readonly IPushDispatchBuilder _pushDispatchBuilder;
    private readonly INotificationVariableResolver _notificationVariableResolver;
    private readonly IPageFlagsService _pageFlagsService;

    public SafetyAlertsNotificationHandler(
        ISafetyAlertsService safetyAlertsService,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService,
        IPushDispatchBuilder pushDispatchBuilder,
        INotificationVariableResolver notificationVariableResolver,
        IPageFlagsService pageFlagsService)
    {
        _safetyAlertsService = safetyAlertsService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _pushDispatchBuilder = pushDispatchBuilder;
        _notificationVariableResolver = notificationVariableResolver;
        _pageFlagsService = pageFlagsService;
    }

    /// <summary>
    /// The type is lower-cased and then trimmed, so " Safety_Alerts " matches; a null entityType
    /// throws NullReferenceException instead of returning false.
    /// </summary>
    public bool CanHandle(string entityType)
        => entityType.ToLower().Trim() == "safety_alerts";

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
        string messageId, NotificationEventDto request)
    {
        // A template ID takes precedence: when both TemplateId and EventType are set, EventType is
        // ignored.
        if (request.TemplateId.HasValue)
        {
            // Caller specified an explicit template — look up by ID.
            return await HandleTemplateBasedAlertNotificationAsync(messageId, request).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(request.EventType))
        {
            // Caller specified an event type — look up the template for (entity_type, event_type).
            return await HandleEventBasedAlertNotificationAsync(messageId, request).ConfigureAwait(false);
        }

        // Reached only when TemplateId is null and EventType is null, empty or whitespace.
        throw new PermanentOrchestratorException(
            $"Neither TemplateId nor EventType provided for message ID {messageId}.");
    }

    // ── Template-based path ───────────────────────────────────────────────────

    private async Task<List<NotificationDispatcherRequestDto>> HandleTemplateBasedAlertNotificationAsync(
        string messageId, NotificationEventDto request)
    {
        // The null-forgiving operator is backed by the HasValue check in ProcessEventAsync, which
        // is the only caller.
        var notificationTemplate = await _notificationTemplatesService.GetByTemplateIdAsync(request.TemplateId!.Value).ConfigureAwait(false)
            ?? throw new PermanentOrchestratorException($"No template found for template ID {request.TemplateId} of message ID {messageId}");

        var (orgId, safetyAlertId) = ParseContext(messageId, request);
        var alert = await FetchAlertAsync(messageId, orgId, safetyAlertId).ConfigureAwait(false);
        // Recipients depend on the template as well as on the alert's site and ID, so the template
        // and alert must be loaded before this call.
        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(messageId, orgId, request, notificationTemplate, alert.SiteId, alert.Id).ConfigureAwait(false);
        if (recipientUsers is null || recipientUsers.Count == 0)
        {
            // An empty recipient list is an error only for unrestricted requests. When
            // IsScopeRestricted reports a restricted scope, the message produces no dispatches and
            // no exception.
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return [];
            }

            throw new PermanentOrchestratorException(
                $"No recipient addresses found for message ID {messageId}");
        }
        // The page flag for this organisation and module decides whether the site name gets
        // location detail from the alert's checks. It is read once here and reused for every
        // template.
        var includeLocationInSiteName = await _pageFlagsService
            .IsLocationInNotificationEnabledAsync(orgId, request.ModuleId)
            .ConfigureAwait(false);
        var variableValues = ResolveTemplateVariables(notificationTemplate, alert, request, includeLocationInSiteName);
        // Push templates go to the push builder; other channels get one dispatch per recipient
        // that has a usable contact.
        var dispatches = await BuildDispatchesAsync(messageId, orgId, notificationTemplate, recipientUsers, variableValues, request).ConfigureAwait(false);

        // Dispatches can be empty even when recipients exist, if none of them has a contact for
        // the channel, for example SMS recipients that all lack a country code or number.
        if (dispatches.Count == 0)
        {
            throw new PermanentOrchestratorException(
                $"No recipients have a valid {notificationTemplate.Channel} contact " +
                $"for message ID {messageId}");
        }

        return dispatches;
    }

    // ── Event-based path ─────────────────────────────────────────────────────

    private async Task<List<NotificationDispatcherRequestDto>> HandleEventBasedAlertNotificationAsync(
        string messageId, NotificationEventDto request)
    {
        // This always returns exactly one template, so the index on the recipients line never
        // fails, while the loop below still walks the whole list.
        var notificationTemplates = await FetchEventBasedTemplatesAsync(messageId, request).ConfigureAwait(false);
        var (orgId, safetyAlertId) = ParseContext(messageId, request);
        var alert = await FetchAlertAsync(messageId, orgId, safetyAlertId).ConfigureAwait(false);
        // Recipients are resolved once, using the first template, and reused for every channel in
        // the list.
        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(messageId, orgId, request, notificationTemplates[0], alert.SiteId, alert.Id).ConfigureAwait(false);
        if (recipientUsers is null || recipientUsers.Count == 0)
        {
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return [];
            }

            throw new PermanentOrchestratorException(
                $"No recipient addresses found for message ID {messageId}");
        }
        var includeLocationInSiteName = await _pageFlagsService
            .IsLocationInNotificationEnabledAsync(orgId, request.ModuleId)
            .ConfigureAwait(false);
        var dispatches = new List<NotificationDispatcherRequestDto>();

        // Push is deferred until after the other channels, so its dispatches come last; if the
        // list held more than one push template, only the last one would be built.
        NotificationTemplatesDbo? pushTemplate = null;

        foreach (var notificationTemplate in notificationTemplates)
        {
            if (notificationTemplate.Channel == NotificationChannel.Push)
            {
                pushTemplate = notificationTemplate;
                continue;
            }

            // Variables are resolved per template because each template lists its own variable
            // names.
            var variableValues = ResolveTemplateVariables(notificationTemplate, alert, request, includeLocationInSiteName);
            dispatches.AddRange(BuildPerRecipientDispatches(notificationTemplate, recipientUsers, variableValues));
        }

        if (pushTemplate is not null)
        {
            var variableValues = ResolveTemplateVariables(pushTemplate, alert, request, includeLocationInSiteName);
            dispatches.AddRange(await _pushDispatchBuilder.BuildAsync(messageId, orgId, pushTemplate, recipientUsers, variableValues, request).ConfigureAwait(false));
        }

        if (dispatches.Count == 0)
        {
            // Distinct channel names are joined for the error message, so Email and Sms give
            // 'Email, Sms'.
            var channels = string.Join(", ", notificationTemplates.Select(template => template.Channel).Distinct());
            throw new PermanentOrchestratorException(
                $"No recipients have a valid contact for channel(s) " +
                $"'{channels}' for message ID {messageId}");
        }

        return dispatches;
    }

    private async Task<List<NotificationTemplatesDbo>> FetchEventBasedTemplatesAsync(
        string messageId, NotificationEventDto request)
    {
        // The entity type is fixed to safety_alerts here rather than taken from the request.
        var template = await _notificationTemplatesService.GetByEventTypeAndEntityTypeAsync("safety_alerts", request.EventType!).ConfigureAwait(false)
            ?? throw new PermanentOrchestratorException(
                $"No template found for entity_type='safety_alerts', " +
                $"event_type='{request.EventType}' for message ID {messageId}");

        return [template];
    }

    // ── Dispatch builders ────────────────────────────────────────────────────

    private async Task<List<NotificationDispatcherRequestDto>> BuildDispatchesAsync(
        string messageId, int orgId,
        NotificationTemplatesDbo notificationTemplate, List<UserDbo> recipientUsers,
        Dictionary<string, string> baseVariableValues,
        NotificationEventDto request)
    {
        // Push recipients and payloads are left entirely to the push builder, which also receives
        // the message ID, organisation and original request.
        if (notificationTemplate.Channel == NotificationChannel.Push)
        {
            return await _pushDispatchBuilder.BuildAsync(messageId, orgId, notificationTemplate, recipientUsers, baseVariableValues, request).ConfigureAwait(false);
        }

        return BuildPerRecipientDispatches(notificationTemplate, recipientUsers, baseVariableValues);
    }

    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo notificationTemplate, List<UserDbo> recipientUsers,
        Dictionary<string, string> baseVariableValues)
    {
        var dispatches = new List<NotificationDispatcherRequestDto>();

        // Recipients with no usable contact for the channel are skipped silently; the callers turn
        // an empty result into an error.
        foreach (var recipientUser in recipientUsers)
        {
            var contact = ResolveContact(notificationTemplate.Channel, recipientUser);
            if (string.IsNullOrWhiteSpace(contact)) continue;

            // Each dispatch gets its own copy of the shared values, so a later change to one
            // dispatch's Variables does not reach the others or the base dictionary.
            var variableValues = new Dictionary<string, string>(baseVariableValues);

            // The subject is rendered from the template with the variables, and the dispatch
            // carries the template ID and the raw variable values alongside it.
            dispatches.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = notificationTemplate.Id,
                Subject = TemplateTextRenderer.Replace(notificationTemplate.Subject, variableValues),
                Variables = variableValues,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = [contact]
                }
            });
        }

        return dispatches;
    }

    /// <summary>
    /// Push and any other unlisted channel map to null, so BuildPerRecipientDispatches would skip
    /// every recipient for them; push goes through the push builder instead.
    /// </summary>
    private static string? ResolveContact(NotificationChannel channel, UserDbo user)
        => channel switch
        {
            NotificationChannel.Email    => NullIfBlank(user.Email),
            NotificationChannel.Whatsapp => JoinPhone(user.WhatsappCountryCode, user.WhatsappNumber),
            NotificationChannel.Sms      => JoinPhone(user.CountryCode, user.MobileNumber),
            _                           => null
        };

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Both parts must be non-blank. They are joined with no separator, so country code "+1" and
    /// number "5550100" give "+15550100".
    /// </summary>
    private static string? JoinPhone(string? countryCode, string? number)
        => string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(number)
            ? null
            : countryCode + number;

    // ── Shared helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// Resolves well-known alert placeholder fields from a SafetyAlertDbo.
    /// Unknown fields resolve to string.Empty.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(SafetyAlertDbo alert, List<string> fields, bool includeLocationInSiteName)
    {
        // The site name and reporter name are computed once up front and captured by several
        // resolvers.
        var siteName = ChecksLocationExtractor.GetSiteName(
            alert.Site?.LocationName, alert.Checks?.Checks, includeLocationInSiteName);
        var reporterName = alert.IsAnonymous
            ? AnonymousReporterName
            : alert.ReportedByUser?.DisplayName ?? string.Empty;

        // Lookup is case-insensitive, so a template field such as SITENAME resolves through the
        // siteName entry. Keys that differ only in case, such as description and Description,
        // share one entry, and the later registration wins.
        var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);

        AddAlertIdentityResolvers(resolvers, alert, reporterName);
        AddAlertStatusResolvers(resolvers, alert);
        AddAlertLocationResolvers(resolvers, alert, siteName);
        // Order matters only for keys that collide by case: the WhatsApp group runs last and
        // overwrites organisationName, description and categoryName with equal values.
        AddAlertWhatsAppResolvers(resolvers, alert, siteName, reporterName);

        // The result uses the default case-sensitive comparer and keeps each field name exactly as
        // the template spelled it. Resolvers run only for requested fields, and unknown fields get
        // an empty string so later fallbacks can fill them.
        var result = new Dictionary<string, string>();
        foreach (var field in fields)
            result[field] = resolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;
        return result;
    }

    private static void AddAlertIdentityResolvers(Dictionary<string, Func<string>> resolvers, SafetyAlertDbo alert, string reporterName)
    {
        resolvers["uid"] = () => alert.Uid ?? string.Empty;
        // This uses the numeric primary key, unlike uid, which returns the alert's Uid string.
        resolvers["alertId"] = () => alert.Id.ToString();
        resolvers["reportedBy"] = () => reporterName;
    }

    private static void AddAlertStatusResolvers(Dictionary<string, Func<string>> resolvers, SafetyAlertDbo alert)
    {
        resolvers["state"] = () => alert.AlertState;
        // Dates use the current culture with a two-digit day, abbreviated month name, four-digit
        // year and 12-hour time with an AM/PM designator; a missing date becomes an empty string.
        resolvers["alertTimestamp"] = () => alert.AlertTimestamp?.ToString("dd-MMM-yyyy hh:mm tt") ?? string.Empty;
        resolvers[DueDateKey] = () => alert.DueDate?.ToString("dd-MMM-yyyy hh:mm tt") ?? string.Empty;
        resolvers[DescriptionKey] = () => alert.Description ?? string.Empty;
    }

    private static void AddAlertLocationResolvers(
        Dictionary<string, Func<string>> resolvers,
        SafetyAlertDbo alert,
        string siteName)
    {
        resolvers["organisationName"] = () => alert.Organisation?.OrganisationName ?? string.Empty;
        resolvers["siteName"] = () => siteName;
        resolvers["categoryName"] = () => alert.Category?.Name ?? string.Empty;
    }

    private static void AddAlertWhatsAppResolvers(
        Dictionary<string, Func<string>> resolvers,
        SafetyAlertDbo alert,
        string siteName,
        string reporterName)
    {
        // These PascalCase names are a second set of keys for the same data: IncidentUId and uid
        // both read Uid, and Site and siteName both return the computed site name.
        resolvers["IncidentUId"] = () => alert.Uid ?? string.Empty;
        resolvers["Site"] = () => siteName;
        resolvers["OrganisationName"] = () => alert.Organisation?.OrganisationName ?? string.Empty;
        resolvers["Status"] = () => alert.AlertState ?? string.Empty;
        resolvers["Description"] = () => alert.Description ?? string.Empty;
        resolvers["CategoryName"] = () => alert.Category?.Name ?? string.Empty;
        resolvers["DisplayName"] = () => reporterName;
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    private static (int OrgId, int AlertId) ParseContext(string messageId, NotificationEventDto request)
    {
        // Both IDs are required. A missing key raises PermanentOrchestratorException, while a
        // value that is present but not numeric makes int.Parse throw FormatException instead.
        var alertIdRaw = request.EntityContext.Get("alertId")
            ?? throw new PermanentOrchestratorException(
                $"Missing alertId in context for message ID {messageId}");
        var alertId = int.Parse(alertIdRaw);

        var orgIdRaw = request.EntityContext.Get("orgId")
            ?? throw new PermanentOrchestratorException(
                $"Missing orgId in context for message ID {messageId}");
        var orgId = int.Parse(orgIdRaw);

        // The pair is returned in (org, alert) order even though alertId is read first.
        return (orgId, alertId);
    }

    private async Task<SafetyAlertDbo> FetchAlertAsync(string messageId, int orgId, int alertId)
    {
        // A null result from the alert service becomes a permanent error naming the alert ID and
        // message ID.
        var alert = await _safetyAlertsService.GetByIdAsync(orgId, alertId).ConfigureAwait(false);
        return alert ?? throw new PermanentOrchestratorException(
            $"Safety alert ID {alertId} not found for message ID {messageId}");
    }

    private Dictionary<string, string> ResolveTemplateVariables(
        NotificationTemplatesDbo notificationTemplate, SafetyAlertDbo alert,
        NotificationEventDto request, bool includeLocationInSiteName)
    {
        var variableValues = new Dictionary<string, string>();

        // A template with no variable list yields an empty dictionary and skips the final resolver
        // entirely.
        if (string.IsNullOrWhiteSpace(notificationTemplate.Variables))
            return variableValues;

        // Names are split on commas or semicolons, trimmed, and stripped of empty entries, so
        // "uid; siteName,,Link" gives uid, siteName and Link.
        var variableNames = notificationTemplate.Variables
            .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        variableValues = ResolveFields(alert, variableNames, includeLocationInSiteName);
        // Fallbacks fill only keys that the template lists and whose value is still empty, so
        // alert-derived values win over context. Link takes the alertLink context value, not a
        // Link value.
        ApplyContextFallback(variableValues, variableNames, AlertLinkKey,                  request.EntityContext.Get(AlertLinkKey));
        ApplyContextFallback(variableValues, variableNames, EmailFooterKey,                request.EntityContext.Get(EmailFooterKey));
        ApplyContextFallback(variableValues, variableNames, LinkKey,                       request.EntityContext.Get(AlertLinkKey));
        // Unlike the fallbacks, these overwrite any alert-derived description or due date whenever
        // the context value is non-blank, under both the camel-case and the PascalCase names.
        ApplyContextValue(variableValues, variableNames,    DescriptionKey,                request.EntityContext.Get(DescriptionKey));
        ApplyContextValue(variableValues, variableNames,    "Description",                 request.EntityContext.Get(DescriptionKey));
        ApplyContextValue(variableValues, variableNames,    DueDateKey,                    request.EntityContext.Get(DueDateKey));
        ApplyContextValue(variableValues, variableNames,    "DueDate",                     request.EntityContext.Get(DueDateKey));
        ApplyContextFallback(variableValues, variableNames, UserNameKey,                   request.EntityContext.Get(UserNameKey));
        ApplyContextFallback(variableValues, variableNames, ChangesKey,                    request.EntityContext.Get(ChangesKey));
        ApplyContextFallback(variableValues, variableNames, DepartmentKey,                 request.EntityContext.Get(DepartmentKey));
        ApplyContextFallback(variableValues, variableNames, SectionKey,                    request.EntityContext.Get(SectionKey));
        ApplyContextFallback(variableValues, variableNames, AssignedToKey,                 request.EntityContext.Get(AssignedToKey));
        ApplyContextFallback(variableValues, variableNames, AssignedToSectionInchargeKey,  request.EntityContext.Get(AssignedToSectionInchargeKey));
        ApplyContextFallback(variableValues, variableNames, AssignedToDsoKey,              request.EntityContext.Get(AssignedToDsoKey));
        ApplyContextFallback(variableValues, variableNames, AssignedToAsoKey,              request.EntityContext.Get(AssignedToAsoKey));

        // Derived defaults (after context fallback so context values are not overwritten)
        ApplyContextFallback(variableValues, variableNames, TicketModuleNameKey,           SafetyAlertsModuleName);
        ApplyContextFallback(variableValues, variableNames, ModuleNameKey,                 SafetyAlertsModuleName);
        ApplyContextFallback(variableValues, variableNames, NextModuleNameKey,             SafetyAlertsModuleName);

        // The injected resolver receives the alert, template, request and the filled dictionary,
        // and its return value is what the dispatches carry.
        return _notificationVariableResolver.Resolve(alert, notificationTemplate, request, variableValues);
    }

    private static void ApplyContextFallback(
        Dictionary<string, string> variableValues,
        List<string> variableNames,
        string key,
        string? value)
    {
        if (!variableNames.Contains(key)) return;
        // An existing value counts as set when it is non-empty, even if it is only whitespace,
        // while a new value must be non-blank. A blank context value therefore leaves the empty
        // string from ResolveFields in place.
        if (variableValues.TryGetValue(key, out var existing) && !string.IsNullOrEmpty(existing)) return;
        if (!string.IsNullOrWhiteSpace(value))
            variableValues[key] = value;
    }

    private static void ApplyContextValue(
        Dictionary<string, string> variableValues,
        List<string> variableNames,
        string key,
        string? value)
    {
        // This overwrites unconditionally once the template lists the key and the value is
        // non-blank.
        if (!variableNames.Contains(key)) return;
        if (string.IsNullOrWhiteSpace(value)) return;

        variableValues[key] = value;
    }

    /// <summary>
    /// Shared delimiter set for splitting the template's variable list. As a static readonly field,
    /// it is initialised before any instance method uses it.
    /// </summary>
    private static readonly char[] VariableDelimiters = [',', ';'];
}
