/*
 * Turns one visitor-management event into a list of dispatch requests. It first reads the
 * organisation and visit ids from the event's entity context, then loads the visit record and a
 * template, chosen by template id or else by event type. It then fetches and de-duplicates the
 * recipients. Template variables are resolved once from the visit record, context values and the
 * injected resolver. Each recipient with a usable address for the template's channel then gets its
 * own request, with its own name variables layered on top. Unrecoverable input problems surface as
 * PermanentOrchestratorException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Helpers;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

/// <summary>
/// Notification handler for visitor management entity events (approval/denial notifications).
/// Handles notification dispatch based on 'entityType' = 'visitor_management'.
/// Implements <see cref="IEntityTypeNotificationHandler"/>:
/// - CanHandle(string entityType) - Determines if this handler can process a given entity type
/// - ProcessEventAsync(...) - Processes notification events and builds the dispatch requests
/// </summary>
public class VisitorManagementNotificationHandler : IEntityTypeNotificationHandler
{
    /// <summary>
    /// Matched by CanHandle after trimming and ignoring case, so " Visitor_Management " is
    /// accepted.
    /// </summary>
    private const string EntityType = "visitor_management";

    /// <summary>
    /// Separators for the template's Variables list, so "visitorName; siteName,,link" yields three
    /// field names once empty entries are dropped and the rest are trimmed.
    /// </summary>
    private static readonly char[] VariableDelimiters = { ',', ';' };

    private readonly IVisitorManagementService _visitorManagementService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private readonly INotificationVariableResolver _notificationVariableResolver;

    public VisitorManagementNotificationHandler(
        IVisitorManagementService visitorManagementService,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService,
        INotificationVariableResolver notificationVariableResolver)
    {
        _visitorManagementService = visitorManagementService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _notificationVariableResolver = notificationVariableResolver;
    }

    public bool CanHandle(string entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType))
        {
            return false;
        }

        // Null, empty or all-whitespace types were rejected above, so Trim is only reached on a
        // real value.
        return string.Equals(entityType.Trim(), EntityType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Implements base interface IEntityTypeNotificationHandler.ProcessEventAsync.
    /// Delegates to HandleAsync which implements the actual business logic.
    /// </summary>
    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
    {
        return await HandleAsync(messageId, request).ConfigureAwait(false);
    }

    private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(string messageId, NotificationEventDto request)
    {
        // Context is parsed before any lookup, so a malformed event fails without touching
        // storage. The visit record must be loaded before recipients, because its SiteId and Id
        // feed the recipient query.
        var (orgId, visitorManagementId) = ParseContext(messageId, request);
        var visitor = await FetchVisitorManagementAsync(messageId, orgId, visitorManagementId).ConfigureAwait(false);
        // The template is fetched before recipients because the recipient lookup takes it as an
        // argument.
        var template = await FetchTemplateAsync(
            messageId,
            request.TemplateId,
            request.EventType).ConfigureAwait(false);
        
        // Fetch recipients with user details
        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(
            messageId,
            orgId,
            request,
            template,
            visitor.SiteId,
            recordId: visitor.Id).ConfigureAwait(false);
        
        // Remove duplicate recipients by user ID
        recipientUsers = recipientUsers.DistinctBy(x => x.Id).ToList();
        
        if (recipientUsers is null || recipientUsers.Count == 0)
        {
            // With no recipients, a scope-restricted request ends quietly with an empty list. Any
            // other request is treated as an error.
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return new List<NotificationDispatcherRequestDto>();
            }

            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
        }

        // Missing context values become empty strings, so placeholders like viewLink render blank
        // rather than null.
        var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
        var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;

        return BuildPerRecipientDispatches(
            template,
            recipientUsers,
            visitor,
            request,
            viewLink,
            emailFooter,
            _notificationVariableResolver);
    }

    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        VisitorManagementDbo visitor,
        NotificationEventDto request,
        string viewLink,
        string emailFooter,
        INotificationVariableResolver notificationVariableResolver)
    {
        // Resolve template variables once - shared across all per-recipient dispatches
        var variables = new Dictionary<string, string>();
        // A blank Variables list leaves the dictionary empty. The injected resolver below still
        // runs on it.
        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            var fields = template.Variables.Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            variables = ResolveFields(visitor, fields, viewLink, emailFooter, request.EntityContext);
        }

        // The resolver receives the values resolved so far, and its returned dictionary replaces
        // them for every recipient.
        variables = notificationVariableResolver.Resolve(
            notificationDto: visitor,
            template: template,
            request: request,
            overrides: variables);

        // A null Metadata leaves both attachment values null. The same attachment values go on
        // every request built below.
        var attachmentUrl = request.Metadata?.GetValueOrDefault("attachmentUrl");
        var attachmentFilename = request.Metadata?.GetValueOrDefault("attachmentFilename");

        var result = new List<NotificationDispatcherRequestDto>();

        foreach (var recipientUser in recipientUsers)
        {
            // A non-blank DirectAddress is used as it is for every channel. Otherwise the address
            // depends on the channel. WhatsApp uses the WhatsApp number and falls back to the
            // mobile number when that builds to null. SMS uses only the mobile number. Any other
            // channel yields null, so such a recipient is skipped.
            string? address = !string.IsNullOrWhiteSpace(recipientUser.DirectAddress) ? recipientUser.DirectAddress : template.Channel switch
            {
                Entities.Enums.NotificationChannel.Email => string.IsNullOrWhiteSpace(recipientUser.Email) ? null : recipientUser.Email,
                Entities.Enums.NotificationChannel.Whatsapp => PhoneNumberHelper.BuildDialingNumber(recipientUser.WhatsappCountryCode, recipientUser.WhatsappNumber)
                                                               ?? PhoneNumberHelper.BuildDialingNumber(recipientUser.CountryCode, recipientUser.MobileNumber),
                Entities.Enums.NotificationChannel.Sms => PhoneNumberHelper.BuildDialingNumber(recipientUser.CountryCode, recipientUser.MobileNumber),
                _ => null
            };

            // Recipients without a usable address are skipped silently, so the result can be empty
            // even though recipients were found.
            if (string.IsNullOrWhiteSpace(address))
            {
                continue;
            }

            // Per-recipient name variables are merged on top of the shared variables.
            var perRecipientVariables = new Dictionary<string, string>(variables)
            {
                ["DisplayName"] = recipientUser.DisplayName ?? string.Empty,
                ["UserName"] = recipientUser.DisplayName ?? string.Empty,
                ["userName"] = recipientUser.DisplayName ?? string.Empty
            };

            // Each request carries exactly one address. With two reachable recipients, two
            // requests are built, each with its own DisplayName, UserName and userName. Only the
            // Subject is rendered here; the variables travel with the request for later rendering.
            result.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = template.Id,
                EventType = template.EventType,
                Channel = template.Channel,
                Version = template.Version,
                Subject = TemplateTextRenderer.Replace(template.Subject, perRecipientVariables),
                Variables = perRecipientVariables,
                Recipients = new NotificationRecipientDto { ToRecipients = new List<string> { address } },
                AttachmentUrl = attachmentUrl,
                AttachmentFilename = attachmentFilename
            });
        }

        return result;
    }

    /// <summary>
    /// Resolves the template field names to their actual values from the visitor management entity.
    /// The resolver is generic — adding a new variable only requires one dictionary entry.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        VisitorManagementDbo visitor,
        List<string> fields,
        string viewLink,
        string emailFooter,
        EntityContextDto? entityContext = null)
    {
        // Keys compare ignoring case, so a template field "VisitorName" matches "visitorName".
        // Values are held as functions rather than computed up front. Several aliases, such as
        // decision, state, status and visitorState, read the same source.
        var valueMap = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["visitorManagementId"] = () => visitor.Id.ToString(),
            ["uid"] = () => visitor.Uid ?? string.Empty,
            ["visitorUid"] = () => visitor.Uid ?? string.Empty,
            ["visitorName"] = () => ResolveVisitorName(visitor, entityContext),
            ["name"] = () => ResolveVisitorName(visitor, entityContext),
            ["decision"] = () => visitor.VisitorState ?? string.Empty,
            ["state"] = () => visitor.VisitorState ?? string.Empty,
            ["status"] = () => visitor.VisitorState ?? string.Empty,
            ["visitorState"] = () => visitor.VisitorState ?? string.Empty,
            ["siteName"] = () => visitor.Site?.LocationName ?? string.Empty,
            ["organisationName"] = () => visitor.Organisation?.OrganisationName ?? string.Empty,
            ["hostName"] = () => visitor.PersonToVisitUser?.DisplayName ?? string.Empty,
            ["personToVisitName"] = () => visitor.PersonToVisitUser?.DisplayName ?? string.Empty,
            ["createdOn"] = () => FormatDateTime(visitor.CreatedOn, visitor),
            ["viewLink"] = () => viewLink,
            ["link"] = () => viewLink,
            ["emailFooter"] = () => emailFooter
        };

        // The requested fields, the value map and the entity context are all handed to
        // TemplateFieldResolver, which builds the resulting dictionary.
        return TemplateFieldResolver.Resolve(valueMap, fields, entityContext);
    }

    private static string ResolveVisitorName(VisitorManagementDbo visitor, EntityContextDto? entityContext)
    {
        // Name precedence is a non-blank context value, then the visitor user's display name, then
        // the creator's. For example, a blank context value and a missing VisitorUser fall through
        // to CreatedByUser.
        var fromContext = entityContext?.Get("visitorName");
        if (!string.IsNullOrWhiteSpace(fromContext))
        {
            return fromContext;
        }

        var fromVisitorUser = visitor.VisitorUser?.DisplayName;
        if (!string.IsNullOrWhiteSpace(fromVisitorUser))
        {
            return fromVisitorUser;
        }

        // If none of the three sources has a name, the result is an empty string.
        return visitor.CreatedByUser?.DisplayName ?? string.Empty;
    }

    private static (int OrgId, int VisitorManagementId) ParseContext(string messageId, NotificationEventDto request)
    {
        // A missing key or a non-integer value such as "12a" throws. int.TryParse's default style
        // accepts surrounding whitespace, so " 12 " parses as 12.
        var rawVisitorManagementId = request.EntityContext.Get("visitorManagementId")
                                     ?? throw new PermanentOrchestratorException($"Missing visitorManagementId in context for message ID {messageId}");

        if (!int.TryParse(rawVisitorManagementId, out var visitorManagementId))
        {
            throw new PermanentOrchestratorException($"Invalid visitorManagementId '{rawVisitorManagementId}' in context for message ID {messageId}");
        }

        // orgId is checked after visitorManagementId, so when both are bad only the visit id error
        // is reported. Note that the tuple returns orgId first.
        var rawOrgId = request.EntityContext.Get("orgId")
                       ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");

        if (!int.TryParse(rawOrgId, out var orgId))
        {
            throw new PermanentOrchestratorException($"Invalid orgId '{rawOrgId}' in context for message ID {messageId}");
        }

        return (orgId, visitorManagementId);
    }

    private async Task<VisitorManagementDbo> FetchVisitorManagementAsync(string messageId, int orgId, int visitorManagementId)
    {
        // The lookup is scoped by organisation as well as id. A null result is turned into an
        // exception instead of being returned.
        var visitor = await _visitorManagementService.GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);
        return visitor ?? throw new PermanentOrchestratorException($"Visitor Management ID {visitorManagementId} not found for message ID {messageId}");
    }

    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(
        string messageId,
        int? templateId,
        string? eventType)
    {
        // An explicit template id takes precedence. EventType is ignored whenever TemplateId has a
        // value.
        if (templateId.HasValue)
        {
            var template = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
        }

        if (!string.IsNullOrWhiteSpace(eventType))
        {
            // The event-type path always asks for the WhatsApp channel, so the channel switch in
            // BuildPerRecipientDispatches takes its WhatsApp branch for these templates.
            var template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(
                eventType,
                Entities.Enums.NotificationChannel.Whatsapp).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException($"No WhatsApp template found for event type {eventType}, message ID {messageId}");
        }

        // This is reached only when there is neither a template id nor a non-blank event type.
        throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
    }

    private static string FormatDateTime(DateTime utcDateTime, VisitorManagementDbo visitor)
    {
        // Without an organisation timezone code, the value is formatted as given, with no
        // conversion.
        var localDateTime = utcDateTime;

        // Use organization timezone
        if (visitor.Organisation?.Timezone?.TimezoneCode is { } timezoneCode && !string.IsNullOrEmpty(timezoneCode))
        {
            try
            {
                // FindSystemTimeZoneById throws for an id unknown to the host. The empty catch
                // below then keeps the unconverted value, and no error is raised.
                var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneCode);
                localDateTime = TimeZoneInfo.ConvertTimeFromUtc(localDateTime, tzInfo);
            }
            catch
            {
                // Fall back to UTC if timezone conversion fails
            }
        }

        // Formats as a two-digit day, abbreviated month, four-digit year and 12-hour time with an
        // AM/PM marker. The month name and marker come from the current culture.
        return localDateTime.ToString("dd-MMM-yyyy hh:mm tt");
    }
}
