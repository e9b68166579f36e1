/*
 * Turns one work permit event into a list of dispatch requests, one per reachable recipient, or an
 * empty list when a scope-restricted event finds nobody. HandleAsync runs a fixed chain: read the
 * organisation and permit ids from the event context, load the permit, pick the template, load
 * recipients for the permit's site, then resolve template variables and build dispatches. Variable
 * values come from lazily evaluated resolvers with case-insensitive names and then pass through
 * the shared variable resolver. Push templates go to the push builder. Other channels get a
 * per-recipient copy of the variables with the recipient's name and one contact address, and
 * unrecoverable conditions raise PermanentOrchestratorException.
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

public class WorkPermitV2NotificationHandler : IEntityTypeNotificationHandler
{
    /// <summary>
    /// Both the singular and plural spellings are accepted by CanHandle.
    /// </summary>
    private const string WorkPermitV2EntityType = "work_permit_v2";
    private const string WorkPermitsV2EntityType = "work_permits_v2";
    private readonly IWorkPermitV2Service _workPermitV2Service;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private readonly IPushDispatchBuilder _pushDispatchBuilder;
    private readonly INotificationVariableResolver _notificationVariableResolver;
    private readonly IPageFlagsService _pageFlagsService;

    public WorkPermitV2NotificationHandler(
        IWorkPermitV2Service workPermitV2Service,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService,
        IPushDispatchBuilder pushDispatchBuilder,
        INotificationVariableResolver notificationVariableResolver,
        IPageFlagsService pageFlagsService)
    {
        _workPermitV2Service = workPermitV2Service;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _pushDispatchBuilder = pushDispatchBuilder;
        _notificationVariableResolver = notificationVariableResolver;
        _pageFlagsService = pageFlagsService;
    }

    /// <summary>
    /// The check runs after trimming and lower-casing, so " Work_Permits_V2 " matches, while null
    /// or blank input returns false.
    /// </summary>
    public bool CanHandle(string entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType))
        {
            return false;
        }

        var normalised = entityType.Trim().ToLower();
        return normalised == WorkPermitV2EntityType || normalised == WorkPermitsV2EntityType;
    }

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
    {
        return await HandleAsync(messageId, request).ConfigureAwait(false);
    }

    private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(string messageId, NotificationEventDto request)
    {
        // The order matters because the permit must be loaded before recipients: its SiteId and Id
        // scope the recipient lookup. Each step throws on failure, so later calls never run with
        // missing data.
        var (orgId, workPermitId) = ParseContext(messageId, request);
        var workPermit = await FetchWorkPermitAsync(messageId, orgId, workPermitId).ConfigureAwait(false);
        var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType, request.Metadata).ConfigureAwait(false);
        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(messageId, orgId, request, template, workPermit.SiteId, workPermit.Id).ConfigureAwait(false);
        recipientUsers = recipientUsers.DistinctBy(x => x.Id).ToList();

        // An empty result is an error only for unrestricted events. When IsScopeRestricted holds,
        // an empty list is returned, so nothing is dispatched and nothing is thrown.
        if (recipientUsers == null || recipientUsers.Count == 0)
        {
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return new List<NotificationDispatcherRequestDto>();
            }

            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
        }

        // Takes the first non-null of viewLink and workPermitLink, else empty text. The same value
        // later answers the viewLink, workPermitLink and link template variables.
        var viewLink = request.EntityContext.Get("viewLink")
                       ?? request.EntityContext.Get("workPermitLink")
                       ?? string.Empty;

        var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;

        // The flag is passed down to the siteName resolver, which hands it to
        // ChecksLocationExtractor together with the site name and checks.
        var includeLocationInSiteName = await _pageFlagsService
            .IsLocationInNotificationEnabledAsync(orgId, request.ModuleId)
            .ConfigureAwait(false);

        var variableValues = ResolveTemplateVariables(template, workPermit, request, viewLink, emailFooter, includeLocationInSiteName);

        // Push dispatches come from the push builder, not from ResolveContact, which has no Push
        // case. An empty result is treated, as the message says, as no active device.
        if (template.Channel == NotificationChannel.Push)
        {
            var pushRequests = await _pushDispatchBuilder
                .BuildAsync(messageId, orgId, template, recipientUsers, variableValues, request)
                .ConfigureAwait(false);

            if (pushRequests.Count == 0)
            {
                throw new PermanentOrchestratorException($"No recipients have an active device for message ID {messageId}");
            }

            return pushRequests;
        }

        // Recipients without a contact for the channel are silently dropped here, and the call
        // fails only when every recipient was dropped.
        var requests = BuildPerRecipientDispatches(template, recipientUsers, variableValues);

        if (requests.Count == 0)
        {
            throw new PermanentOrchestratorException($"No recipients have a valid {template.Channel} contact " +
                                                     $"for message ID {messageId}");
        }

        return requests;
    }

    private Dictionary<string, string> ResolveTemplateVariables(
        NotificationTemplatesDbo template,
        WorkPermitV2Dbo workPermit,
        NotificationEventDto request,
        string viewLink,
        string emailFooter,
        bool includeLocationInSiteName)
    {
        var resolvedTemplateValues = new Dictionary<string, string>();

        // Variables holds names separated by commas or semicolons: "siteName; viewLink,,dueDate"
        // is split, trimmed and stripped of the blank entry to give siteName, viewLink and
        // dueDate. A blank Variables leaves the dictionary empty, but the shared resolver still
        // runs.
        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            var resolverFields = template.Variables
                .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            resolvedTemplateValues = ResolveFields(
                workPermit,
                resolverFields,
                viewLink,
                emailFooter,
                includeLocationInSiteName);
        }

        // The locally resolved values are handed to the shared resolver, and its returned
        // dictionary, not the local one, becomes the base for every dispatch.
        return _notificationVariableResolver.Resolve(workPermit, template, request, resolvedTemplateValues);
    }

    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        Dictionary<string, string> baseVariableValues)
    {
        var requests = new List<NotificationDispatcherRequestDto>();

        foreach (var recipientUser in recipientUsers)
        {
            var contact = ResolveContact(template.Channel, recipientUser);

            if (string.IsNullOrWhiteSpace(contact))
            {
                continue;
            }

            // A fresh copy per recipient keeps one recipient's name out of another's dispatch. The
            // copy uses the default case-sensitive comparer, so UserName and userName are separate
            // keys and both are set, overwriting any base values of the same name.
            var variableValues = new Dictionary<string, string>(baseVariableValues)
            {
                ["DisplayName"] = recipientUser.DisplayName ?? string.Empty,
                ["UserName"] = recipientUser.DisplayName ?? string.Empty,
                ["userName"] = recipientUser.DisplayName ?? string.Empty,
            };

            // The subject is rendered per recipient because it may use the name variables, and
            // each dispatch carries exactly one address.
            requests.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = template.Id,
                EventType = template.EventType,
                Channel = template.Channel,
                Version = template.Version,
                Subject = TemplateTextRenderer.Replace(template.Subject, variableValues),
                Variables = variableValues,
                Recipients = new NotificationRecipientDto { ToRecipients = new List<string> { contact } }
            });
        }

        return requests;
    }

    /// <summary>
    /// A non-blank DirectAddress wins for every channel; otherwise the channel picks the field. A
    /// blank email, incomplete phone parts, Push or any other channel yield null, so the caller
    /// skips the user.
    /// </summary>
    private static string? ResolveContact(NotificationChannel channel, UserDbo user)
    {
        if (!string.IsNullOrWhiteSpace(user.DirectAddress))
        {
            return user.DirectAddress;
        }

        return channel switch
        {
            NotificationChannel.Email => string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
            NotificationChannel.Whatsapp => JoinPhone(user.WhatsappCountryCode, user.WhatsappNumber),
            NotificationChannel.Sms => JoinPhone(user.CountryCode, user.MobileNumber),
            _ => null
        };
    }

    /// <summary>
    /// Concatenates without normalising: "+1" and "5550100" give "+15550100", and a code without
    /// '+' stays without one. Both parts are required.
    /// </summary>
    private static string? JoinPhone(string? countryCode, string? number)
    {
        if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(number))
        {
            return null;
        }

        return countryCode + number;
    }

    /// <summary>
    /// Resolves a set of template variable names against a work permit entity.
    /// Returns a dictionary keyed by variable name with the resolved string value.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        WorkPermitV2Dbo workPermit,
        List<string> fields,
        string viewLink,
        string emailFooter,
        bool includeLocationInSiteName)
    {
        // Case-insensitive keys accept either siteName or SITENAME. The values are delegates, so
        // only listed fields are computed; category names, for instance, are built only if one of
        // their three keys is requested.
        var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);
        AddWorkPermitIdentityResolvers(resolvers, workPermit);
        AddWorkPermitDateResolvers(resolvers, workPermit);
        AddWorkPermitDetailResolvers(resolvers, workPermit, includeLocationInSiteName);
        AddWorkPermitLinkResolvers(resolvers, viewLink, emailFooter);

        var result = new Dictionary<string, string>();

        // Result keys keep the template's spelling. Unknown names map to empty text rather than
        // failing, and a repeated name just overwrites itself with the same value.
        foreach (var field in fields)
        {
            result[field] = resolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;
        }

        return result;
    }

    private static void AddWorkPermitIdentityResolvers(Dictionary<string, Func<string>> resolvers, WorkPermitV2Dbo workPermit)
    {
        // Both id names give the same numeric id, as do uid and workPermitUid and the three state
        // aliases registered next.
        resolvers["workPermitId"] = () => workPermit.Id.ToString();
        resolvers["workPermitV2Id"] = () => workPermit.Id.ToString();
        AddWorkPermitStatusResolvers(resolvers, workPermit);
        AddWorkPermitUserResolvers(resolvers, workPermit);
    }

    private static void AddWorkPermitStatusResolvers(Dictionary<string, Func<string>> resolvers, WorkPermitV2Dbo workPermit)
    {
        resolvers["uid"] = () => workPermit.Uid ?? string.Empty;
        resolvers["workPermitUid"] = () => workPermit.Uid ?? string.Empty;
        resolvers["state"] = () => workPermit.WorkPermitState ?? string.Empty;
        resolvers["status"] = () => workPermit.WorkPermitState ?? string.Empty;
        resolvers["workPermitStatus"] = () => workPermit.WorkPermitState ?? string.Empty;
    }

    private static void AddWorkPermitUserResolvers(Dictionary<string, Func<string>> resolvers, WorkPermitV2Dbo workPermit)
    {
        // All three aliases give the initiator's display name, or empty text when InitiatedByUser
        // is null.
        resolvers["reportedBy"] = () => workPermit.InitiatedByUser?.DisplayName ?? string.Empty;
        resolvers["initiatedBy"] = () => workPermit.InitiatedByUser?.DisplayName ?? string.Empty;
        resolvers["createdBy"] = () => workPermit.InitiatedByUser?.DisplayName ?? string.Empty;
    }

    private static void AddWorkPermitDateResolvers(Dictionary<string, Func<string>> resolvers, WorkPermitV2Dbo workPermit)
    {
        // Each date goes through FormatDateTime, which treats the stored value as UTC.
        resolvers["createdOn"] = () => FormatDateTime(workPermit.CreatedOn, workPermit);
        resolvers["modifiedOn"] = () => FormatDateTime(workPermit.ModifiedOn, workPermit);
        resolvers["startDate"] = () => FormatDateTime(workPermit.StartDate, workPermit);
        resolvers["endDate"] = () => FormatDateTime(workPermit.EndDate, workPermit);
        // DueDate is the only optional date here, and a null value gives empty text instead of a
        // formatted default.
        resolvers["dueDate"] = () => workPermit.DueDate.HasValue
            ? FormatDateTime(workPermit.DueDate.Value, workPermit)
            : string.Empty;
    }

    private static void AddWorkPermitDetailResolvers(
        Dictionary<string, Func<string>> resolvers,
        WorkPermitV2Dbo workPermit,
        bool includeLocationInSiteName)
    {
        resolvers["organisationName"] = () => workPermit.Organisation?.OrganisationName ?? string.Empty;
        resolvers["siteName"] = () => ChecksLocationExtractor.GetSiteName(
            workPermit.Site?.LocationName, workPermit.Checks?.Checks, includeLocationInSiteName);
        // These three keys share the same comma-joined category list.
        resolvers["categoryName"] = () => GetCategoryNames(workPermit);
        resolvers["categoryNames"] = () => GetCategoryNames(workPermit);
        resolvers["workPermitType"] = () => GetCategoryNames(workPermit);
    }

    private static void AddWorkPermitLinkResolvers(Dictionary<string, Func<string>> resolvers, string viewLink, string emailFooter)
    {
        // The three link aliases return the single value picked in HandleAsync.
        resolvers["viewLink"] = () => viewLink;
        resolvers["workPermitLink"] = () => viewLink;
        resolvers["link"] = () => viewLink;
        resolvers["emailFooter"] = () => emailFooter;
    }

    // ── Context parsing ──

    private static (int orgId, int workPermitId) ParseContext(string messageId, NotificationEventDto request)
    {
        // workPermitV2Id takes precedence over workPermitId, and the event is rejected permanently
        // only when both give null.
        var workPermitIdString = request.EntityContext.Get("workPermitV2Id")
                                 ?? request.EntityContext.Get("workPermitId")
                                 ?? throw new PermanentOrchestratorException($"Missing workPermitId in context for message ID {messageId}");

        // A non-numeric or out-of-range value makes int.Parse throw FormatException or
        // OverflowException.
        var workPermitId = int.Parse(workPermitIdString);

        var orgIdString = request.EntityContext.Get("orgId")
                          ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");

        var orgId = int.Parse(orgIdString);

        return (orgId, workPermitId);
    }


    private async Task<WorkPermitV2Dbo> FetchWorkPermitAsync(string messageId, int orgId, int workPermitId)
    {
        // Both ids are passed, so the lookup is scoped to the organisation, and a null result
        // becomes a permanent failure.
        var workPermit = await _workPermitV2Service.GetByIdAsync(orgId, workPermitId).ConfigureAwait(false);

        return workPermit ?? throw new PermanentOrchestratorException($"Work Permit V2 ID {workPermitId} not found for message ID {messageId}");
    }

    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(
        string messageId,
        int? templateId,
        string? eventType,
        Dictionary<string, string>? metadata)
    {
        // An explicit TemplateId takes precedence, and eventType and metadata are then ignored.
        if (templateId.HasValue)
        {
            var template = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);

            return template ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
        }

        if (!string.IsNullOrWhiteSpace(eventType))
        {
            // Push is selected only when metadata notificationChannel equals Push, in any letter
            // case. Absent metadata or any other value, such as Sms, falls back to Email, so SMS
            // and WhatsApp templates are reached only through TemplateId.
            var channel = metadata is not null &&
                          metadata.TryGetValue("notificationChannel", out var channelName) &&
                          string.Equals(channelName, "Push", StringComparison.OrdinalIgnoreCase)
                              ? NotificationChannel.Push
                              : NotificationChannel.Email;
            var template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(eventType, channel).ConfigureAwait(false);

            return template ?? throw new PermanentOrchestratorException($"No {channel} template found for event type {eventType}, " +
                                                                        $"message ID {messageId}");
        }

        // The event is rejected when it supplies neither a template id nor an event type.
        throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
    }

    private static string GetCategoryNames(WorkPermitV2Dbo workPermit)
    {
        if (workPermit.JobTypes == null || workPermit.JobTypes.Count == 0)
        {
            return string.Empty;
        }

        // Skips job types with no category or a blank name and removes repeats, so categories Hot
        // Work, Hot Work and Electrical give "Hot Work, Electrical". The duplicate check is
        // case-sensitive.
        return string.Join(", ",
            workPermit.JobTypes
                .Where(j => j.Category != null && !string.IsNullOrWhiteSpace(j.Category.Name))
                .Select(j => j.Category!.Name)
                .Distinct());
    }

    private static string FormatDateTime(DateTime utcDateTime, WorkPermitV2Dbo workPermit)
    {
        // Starts from the raw value so that an absent or unusable zone prints the value
        // unconverted.
        var converted = utcDateTime;
        var tzCode = workPermit.Organisation?.Timezone?.TimezoneCode;
        if (!string.IsNullOrEmpty(tzCode))
        {
            try
            {
                // FindSystemTimeZoneById throws for an unknown id, and ConvertTimeFromUtc throws
                // for a value whose Kind is Local. Either exception is swallowed and the
                // unconverted value is printed.
                var tz = TimeZoneInfo.FindSystemTimeZoneById(tzCode);
                converted = TimeZoneInfo.ConvertTimeFromUtc(converted, tz);
            }
            catch
            {
                // ignored
            }
        }

        // Prints a two-digit day, abbreviated month name, four-digit year and 12-hour time with
        // AM/PM. Because no culture is passed, the month name and designator follow the current
        // culture.
        return converted.ToString("dd-MMM-yyyy hh:mm tt");
    }

    /// <summary>
    /// These are the separators for the template's Variables list.
    /// </summary>
    private static readonly char[] VariableDelimiters = { ',', ';' };

}
