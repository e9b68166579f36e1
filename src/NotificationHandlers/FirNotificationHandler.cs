/*
 * Turns a "fir" notification event into dispatch requests. HandleAsync reads orgId and firId from
 * the event context, loads the record and the template, then asks the users service for
 * recipients. Template variables are worked out once: ResolveFields maps each variable name listed
 * on the template to a value, then the injected resolver gets the final say. Push templates go to
 * the push builder with those shared values. Every other channel gets one request per recipient,
 * with that recipient's address and name added.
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
/// Handles FIR-specific notifications: reads FIR uid/description, looks up recipients by org+site,
/// and builds one dispatch request per recipient with resolved variables.
/// </summary>
public class FirNotificationHandler : IEntityTypeNotificationHandler
{
    private readonly IFirService _firService;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private readonly INotificationVariableResolver _notificationVariableResolver;
    private readonly IPushDispatchBuilder _pushDispatchBuilder;
    public FirNotificationHandler(IFirService firService, INotificationTemplatesService notificationTemplatesService, IUsersService usersService, INotificationVariableResolver notificationVariableResolver, IPushDispatchBuilder pushDispatchBuilder)
    {
        _firService = firService;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _notificationVariableResolver = notificationVariableResolver;
        _pushDispatchBuilder = pushDispatchBuilder;
    }
    /// <summary>
    /// Trims and lower-cases before comparing, so " FIR " or "Fir" is also routed here.
    /// </summary>
    public bool CanHandle(string entityType) => entityType.ToLower().Trim() == "fir";

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
        string messageId,
        NotificationEventDto request)
    {
        // Entry point from the handler interface; all the work happens in HandleAsync.
        return await HandleAsync(messageId, request).ConfigureAwait(false);
    }
    /// <summary>
    /// Processes the FIR notification event: resolves FIR, template, org and recipients, then builds dispatch requests.
    /// </summary>
    private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(
        string messageId,
        NotificationEventDto request)
    {
        // Context is parsed before any lookup, so a missing id stops the event before the record
        // or template is fetched.
        var (orgId, firId) = ParseContext(messageId, request);
        var fir = await FetchFirAsync(messageId, orgId, firId).ConfigureAwait(false);
        var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

        // Recipients are narrowed by organisation, by the record's own site and id, and by the
        // template.
        var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(
            messageId, orgId, request, template, fir.SiteId, fir.Id).ConfigureAwait(false);

        // Null and empty are treated alike. When the request is not scope-restricted, having
        // nobody to notify is a permanent failure.
        if (recipientUsers is null || recipientUsers.Count == 0)
        {
            // Scope-restricted recipients may resolve to nobody — skip gracefully instead of treating it as an error.
            if (NotificationRecipientResolver.IsScopeRestricted(request))
                return new List<NotificationDispatcherRequestDto>();
            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
        }

        // Missing context keys become empty strings, so the variable maps built below never hold
        // nulls for these entries.
        var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
        var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;
        var description = request.EntityContext.Get("description") ?? string.Empty;

        // Push takes one builder call for the whole recipient list. Here no per-user DisplayName
        // or UserName is added to the shared variables.
        if (template.Channel == NotificationChannel.Push)
        {
            var baseVariables = ResolveBaseVariables(template, fir, request, viewLink, emailFooter, description, _notificationVariableResolver);
            return await _pushDispatchBuilder.BuildAsync(
                messageId, orgId, template, recipientUsers, baseVariables, request).ConfigureAwait(false);
        }

        return BuildPerRecipientDispatches(
            template,
            recipientUsers,
            fir, request, viewLink, emailFooter, description, _notificationVariableResolver);
    }
    /// <summary>
    /// Builds one NotificationDispatcherRequestDto per recipient with their own address and per-user variable values.
    /// </summary>
    private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
        NotificationTemplatesDbo template,
        List<UserDbo> recipientUsers,
        FirDbo fir, NotificationEventDto request,
        string viewLink, string emailFooter, string contextDescription,
        INotificationVariableResolver notificationVariableResolver)
    {
        // Base variables are computed once. Each recipient then gets a copy, so per-user entries
        // never carry over from one recipient to the next.
        var baseVariables = ResolveBaseVariables(template, fir, request, viewLink, emailFooter, contextDescription, notificationVariableResolver);

        var requests = new List<NotificationDispatcherRequestDto>();
        foreach (var recipientUser in recipientUsers)
        {
            // Resolve this recipient's own address for the template's channel. A non-blank
            // DirectAddress is used as it is for every channel.
            string? recipient = !string.IsNullOrWhiteSpace(recipientUser.DirectAddress) ? recipientUser.DirectAddress : template.Channel switch
            {
                NotificationChannel.Email => string.IsNullOrWhiteSpace(recipientUser.Email) ? null : recipientUser.Email,
                NotificationChannel.Whatsapp => (string.IsNullOrWhiteSpace(recipientUser.WhatsappCountryCode) || string.IsNullOrWhiteSpace(recipientUser.WhatsappNumber))
                    ? null : recipientUser.WhatsappCountryCode + recipientUser.WhatsappNumber,
                NotificationChannel.Sms => (string.IsNullOrWhiteSpace(recipientUser.CountryCode) || string.IsNullOrWhiteSpace(recipientUser.MobileNumber))
                    ? null : recipientUser.CountryCode + recipientUser.MobileNumber,
                _ => null
            };
            // Users with no address for the channel are skipped without error. A channel not
            // listed above yields null for everyone without a DirectAddress.
            if (string.IsNullOrWhiteSpace(recipient)) continue;

            // The indexer assignments overwrite any base variable with the same key. Both names
            // take the display name.
            var variables = new Dictionary<string, string>(baseVariables)
            {
                ["DisplayName"] = recipientUser.DisplayName ?? string.Empty,
                ["UserName"] = recipientUser.DisplayName ?? string.Empty,
            };

            requests.Add(new NotificationDispatcherRequestDto
            {
                TemplateId = template.Id,
                EventType = template.EventType,
                Channel = template.Channel,
                Version = template.Version,
                Subject = TemplateTextRenderer.Replace(template.Subject, variables),
                Variables = variables,
                Recipients = new NotificationRecipientDto
                {
                    ToRecipients = new List<string>(1) { recipient }
                }
            });
        }
        return requests;
    }
    /// <summary>
    /// Resolves all required variables from the FIR and the event context.
    /// </summary>
    private static Dictionary<string, string> ResolveBaseVariables(
        NotificationTemplatesDbo template,
        FirDbo fir, NotificationEventDto request,
        string viewLink, string emailFooter, string contextDescription,
        INotificationVariableResolver notificationVariableResolver)
    {
        var variables = new Dictionary<string, string>();

        // With no variable list on the template, no fields are resolved and the resolver below
        // starts from an empty map.
        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            // Splits on commas or semicolons, trims each piece and drops empties. For example
            // "uid, siteName;;viewLink" gives uid, siteName and viewLink.
            var templateVars = template.Variables
                .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            variables = ResolveFields(
                fir, templateVars,
                viewLink, emailFooter, contextDescription,
                request.EntityContext.Get("injuredCount") ?? string.Empty,
                request.EntityContext.Get("previousApproverName") ?? string.Empty);
        }

        // The resolver always runs and its returned map replaces the one built from the template
        // fields.
        return notificationVariableResolver.Resolve(fir, template, request, variables);
    }
    /// <summary>
    /// Resolves a list of template variable names to their actual values from a FIR entity.
    /// </summary>
    public static Dictionary<string, string> ResolveFields(
        FirDbo fir,
        List<string> fields,
        string viewLink,
        string emailFooter,
        string contextDescription,
        string injuredCount                = "",
        string previousApproverName        = "")
    {
        // Lookup ignores case, so a template field "UID" finds the "uid" provider. The output key
        // keeps the template's spelling. Providers are delegates, so only requested fields are
        // computed.
        var providers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["uid"]                  = () => fir.Uid ?? string.Empty,
            ["description"]          = () => contextDescription ?? string.Empty,
            ["state"]                = () => fir.FirState,
            ["firTimestamp"]         = () =>
            {
                // No timestamp gives an empty string rather than a formatted default date.
                if (!fir.FirTimestamp.HasValue) return string.Empty;
                var ts = fir.FirTimestamp.Value;
                // The organisation's time zone code is optional. Without it the stored value is
                // formatted unchanged.
                var tzCode = fir.Organisation?.Timezone?.TimezoneCode;
                if (!string.IsNullOrEmpty(tzCode))
                {
                    try
                    {
                        var tz = TimeZoneInfo.FindSystemTimeZoneById(tzCode);
                        // The stored value is treated as UTC. Any failure in lookup or conversion
                        // is swallowed, and the unconverted value is used instead.
                        ts = TimeZoneInfo.ConvertTimeFromUtc(ts, tz);
                    }
                    catch { /* fall back to UTC if timezone ID cannot be resolved */ }
                }
                // Gives a two-digit day, abbreviated month, four-digit year and 12-hour time with
                // an AM/PM designator. Month name and designator follow the current culture.
                return ts.ToString("dd-MMM-yyyy hh:mm tt");
            },
            ["reportedBy"]           = () => fir.CreatedByUser?.DisplayName ?? string.Empty,
            ["organisationName"]     = () => fir.Organisation?.OrganisationName ?? string.Empty,
            ["siteName"]             = () => fir.Site?.LocationName ?? string.Empty,
            ["categoryName"]         = () => fir.Category?.Name ?? string.Empty,
            ["viewLink"]             = () => viewLink,
            ["emailFooter"]          = () => emailFooter,
            ["injuredCount"]         = () => injuredCount,
            ["previousApproverName"] = () => previousApproverName,
        };

        var variables = new Dictionary<string, string>();
        // Names with no provider map to an empty string. A name repeated in the list just
        // overwrites its own entry.
        foreach (var key in fields)
            variables[key] = providers.TryGetValue(key, out var provider) ? provider() : string.Empty;

        return variables;
    }
    /// <summary>
    /// Extracts orgId and firId from the event context.
    /// </summary>
    private static (int OrgId, int FirId) ParseContext(string messageId, NotificationEventDto request)
    {
        // A missing key raises the permanent exception. A non-numeric value makes int.Parse throw
        // FormatException instead.
        var firIdStr = request.EntityContext.Get("firId")
            ?? throw new PermanentOrchestratorException($"Missing firId in context for message ID {messageId}");
        var firId = int.Parse(firIdStr);

        // orgId is read after firId, so when both are missing the error names firId.
        var orgIdStr = request.EntityContext.Get("orgId")
            ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");
        var orgId = int.Parse(orgIdStr);

        return (orgId, firId);
    }
    private async Task<FirDbo> FetchFirAsync(string messageId, int orgId, int firId)
    {
        // The lookup is scoped by organisation as well as record id. A null result is a permanent
        // failure, not something to retry.
        var fir = await _firService.GetByIdAsync(orgId, firId).ConfigureAwait(false);
        return fir
            ?? throw new PermanentOrchestratorException($"FIR ID {firId} not found for message ID {messageId}");
    }
    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string? eventType)
    {
        // An explicit template id wins over the event type. The event-type fallback always looks
        // for the Email channel template.
        if (templateId.HasValue)
        {
            var template = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
        }
        if (!string.IsNullOrWhiteSpace(eventType))
        {
            var template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email).ConfigureAwait(false);
            return template ?? throw new PermanentOrchestratorException($"No email template found for event type {eventType}, message ID {messageId}");
        }
        // Reached only when there is neither a template id nor a non-blank event type.
        throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
    }
    /// <summary>
    /// Shared by ResolveBaseVariables when splitting a template's variable list.
    /// </summary>
    private static readonly char[] VariableDelimiters = [',', ';'];
}
