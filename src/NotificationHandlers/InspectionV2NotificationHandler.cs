/*
 * Turns an inspection notification event into dispatcher requests. ProcessEventAsync picks a
 * template either by the request's TemplateId or by its EventType under the fixed "inspections"
 * entity type, and both paths then run BuildDispatchesAsync. That method parses the org and
 * inspection ids from the entity context, loads the inspection, reads the per-module location
 * flag, fetches recipients for the inspection's site and resolves the shared template variables.
 * Push templates hand the whole recipient list to the push builder; every other channel yields one
 * request per distinct, reachable contact. A missing template, context key, inspection or
 * recipient raises PermanentOrchestratorException, except that an empty recipient result on a
 * scope-restricted request returns an empty list.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers
{
    /// <summary>
    /// Handles inspection V2 entity notifications (QR/AI, checks).
    /// Supports both web API flow (using TemplateId from entity_context) and direct queue flow (using EventType).
    /// </summary>
    public class InspectionV2NotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// These are the entity types CanHandle accepts after trimming and lower-casing.
        /// InspectionsEntityType is also the entity type for every event-based template lookup,
        /// whichever of the three accepted types arrived.
        /// </summary>
        private const string InspectionV2EntityType = "inspection_v2";
        private const string InspectionsV2EntityType = "inspections_v2";
        private const string InspectionsEntityType = "inspections";
        /// <summary>
        /// These are keys read from request.EntityContext. The link, footer and user-name keys are
        /// also variable names in the ResolveFields table, so a template can reference them
        /// directly.
        /// </summary>
        private const string InspectionIdKey = "inspectionId";
        private const string InspectionV2IdKey = "inspectionV2Id";
        private const string OrgIdKey = "orgId";
        private const string InspectionLinkKey = "inspectionLink";
        private const string EmailFooterKey = "emailFooter";
        private const string UserNameKey = "userName";

        /// <summary>
        /// These collaborators are injected once through the constructor and never reassigned, so
        /// the handler keeps no per-message state between calls.
        /// </summary>
        private readonly IInspectionV2Service _inspectionV2Service;
        private readonly INotificationTemplatesService _notificationTemplatesService;
        private readonly IUsersService _usersService;
        private readonly IPushDispatchBuilder _pushDispatchBuilder;
        private readonly INotificationVariableResolver _notificationVariableResolver;
        private readonly IPageFlagsService _pageFlagsService;

        public InspectionV2NotificationHandler(
            IInspectionV2Service inspectionV2Service,
            INotificationTemplatesService notificationTemplatesService,
            IUsersService usersService,
            IPushDispatchBuilder pushDispatchBuilder,
            INotificationVariableResolver notificationVariableResolver,
            IPageFlagsService pageFlagsService)
        {
            _inspectionV2Service = inspectionV2Service;
            _notificationTemplatesService = notificationTemplatesService;
            _usersService = usersService;
            _pushDispatchBuilder = pushDispatchBuilder;
            _notificationVariableResolver = notificationVariableResolver;
            _pageFlagsService = pageFlagsService;
        }

        /// <summary>
        /// Null or whitespace input returns false before normalizing. Otherwise, for example, "
        /// INSPECTIONS_V2 " becomes "inspections_v2" and matches.
        /// </summary>
        public bool CanHandle(string entityType)
        {
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return false;
            }

            var normalizedType = NormalizeEntityType(entityType);
            return normalizedType == InspectionV2EntityType
                || normalizedType == InspectionsV2EntityType
                || normalizedType == InspectionsEntityType;
        }

        /// <summary>
        /// TemplateId takes priority: when both TemplateId and EventType are present, EventType is
        /// ignored. The method throws only when neither is supplied.
        /// </summary>
        public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
        {
            if (request.TemplateId.HasValue)
            {
                return await HandleTemplateBasedNotificationAsync(messageId, request).ConfigureAwait(false);
            }

            if (!string.IsNullOrWhiteSpace(request.EventType))
            {
                return await HandleEventBasedNotificationAsync(messageId, request).ConfigureAwait(false);
            }

            throw new PermanentOrchestratorException($"Neither TemplateId nor EventType provided for message ID {messageId}.");
        }

        // -----------------------
        // Web API Flow Methods
        // -----------------------

        private async Task<List<NotificationDispatcherRequestDto>> HandleTemplateBasedNotificationAsync(string messageId, NotificationEventDto request)
        {
            // A null template for the given id stops processing with a permanent exception before
            // any inspection or recipient lookup runs.
            var notificationTemplate = await _notificationTemplatesService
                .GetByTemplateIdAsync(request.TemplateId.Value)
                .ConfigureAwait(false)
                ?? throw new PermanentOrchestratorException($"No template found for template ID {request.TemplateId} of message ID {messageId}");

            return await BuildDispatchesAsync(messageId, notificationTemplate, request).ConfigureAwait(false);
        }

        // -----------------------
        // Direct Queue Flow Methods
        // -----------------------

        private async Task<List<NotificationDispatcherRequestDto>> HandleEventBasedNotificationAsync(string messageId, NotificationEventDto request)
        {
            // The null-forgiving operator on EventType relies on ProcessEventAsync having already
            // checked that it is not null or whitespace. The entity type passed here is the
            // constant "inspections", not the incoming entity type.
            var notificationTemplate = await _notificationTemplatesService
                .GetByEventTypeAndEntityTypeAsync(InspectionsEntityType, request.EventType!)
                .ConfigureAwait(false)
                ?? throw new PermanentOrchestratorException(
                    $"No template found for entity_type='{InspectionsEntityType}', " +
                    $"event_type='{request.EventType}' for message ID {messageId}");

            return await BuildDispatchesAsync(messageId, notificationTemplate, request).ConfigureAwait(false);
        }

        // -----------------------
        // Shared Dispatch Logic
        // -----------------------

        /// <summary>
        /// Common entry point for both API and queue flows: parses the {inspectionId, orgId} context,
        /// loads the inspection, loads recipients with full contact details,
        /// resolves template variables, and returns the dispatch requests.
        /// </summary>
        private async Task<List<NotificationDispatcherRequestDto>> BuildDispatchesAsync(
            string messageId,
            NotificationTemplatesDbo notificationTemplate,
            NotificationEventDto request)
        {
            // The steps run in a required order. Parsing the context first means a missing key
            // fails before any service call. The inspection is loaded before the recipients
            // because its SiteId and Id are passed to the recipient lookup.
            var (orgId, inspectionId) = ParseContext(messageId, request);
            var inspection = await FetchInspectionAsync(messageId, orgId, inspectionId).ConfigureAwait(false);

            // Resolve the per-module location flag once per dispatch so the optional location suffix
            // can be mixed into the SiteName resolution.
            var includeLocationInSiteName = await _pageFlagsService
                .IsLocationInNotificationEnabledAsync(orgId, request.ModuleId)
                .ConfigureAwait(false);

            // Delegate all recipient resolution to the users service; module + site + inspection id are forwarded.
            var recipientUsers = await _usersService
                .GetRecipientsWithDetailsAsync(messageId, orgId, request, notificationTemplate, inspection.SiteId, inspection.Id)
                .ConfigureAwait(false);

            // A null or empty recipient list short-circuits before any variable resolution or
            // template rendering happens.
            if (recipientUsers == null || recipientUsers.Count == 0)
            {
                return HandleNoRecipients(messageId, request);
            }

            // Resolve template variables once; per-recipient variables are merged per-dispatch.
            var baseVariableValues = ResolveTemplateVariables(notificationTemplate, inspection, request, includeLocationInSiteName);

            // Push templates go through the shared PushDispatchBuilder.
            if (notificationTemplate.Channel == NotificationChannel.Push)
            {
                // The push builder's result is returned unchanged. Unlike the per-recipient path,
                // an empty push result is not routed through HandleNoRecipients.
                return await _pushDispatchBuilder
                    .BuildAsync(messageId, orgId, notificationTemplate, recipientUsers, baseVariableValues, request)
                    .ConfigureAwait(false);
            }

            // Email / SMS / WhatsApp: one dispatch per recipient, each with Recipients.To = [contact]
            // and a merged Variables dictionary carrying per-user DisplayName plus the shared variables.
            var perRecipientRequests = BuildPerRecipientDispatches(notificationTemplate, recipientUsers, baseVariableValues);

            // The list can still be empty after recipients were found, when no user has a usable
            // contact for the channel. For example, SMS users without both a country code and a
            // number are all skipped. That case is treated the same as having no recipients.
            return perRecipientRequests.Count == 0
                ? HandleNoRecipients(messageId, request)
                : perRecipientRequests;
        }

        /// <summary>
        /// Handles an empty recipient result. When the request is scope-restricted an empty result is a
        /// valid outcome and produces no dispatch, so an empty list is returned. Otherwise an empty
        /// recipient list is a permanent error.
        /// </summary>
        private static List<NotificationDispatcherRequestDto> HandleNoRecipients(string messageId, NotificationEventDto request)
        {
            // For a scope-restricted request, the empty list tells the caller there is nothing to
            // send rather than signalling a failure.
            if (NotificationRecipientResolver.IsScopeRestricted(request))
                return new List<NotificationDispatcherRequestDto>();

            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
        }

        /// <summary>
        /// Builds one dispatch request per recipient, deduping by DirectAddress (or user id when it is not set).
        /// Each request carries Recipients.To = [contact] and a merged Variables dictionary:
        /// the base inspection-context variables with the recipient's DisplayName added in for the
        /// "DisplayName", "UserName" and "userName" keys.
        /// </summary>
        public static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
            NotificationTemplatesDbo notificationTemplate,
            List<UserDbo> recipientUsers,
            Dictionary<string, string> baseVariableValues)
        {
            // DistinctBy keeps the first user for each key. Two users sharing DirectAddress "x"
            // yield one request. Users without a DirectAddress are keyed by id, so two users with
            // different ids but the same email each get their own request.
            var result = new List<NotificationDispatcherRequestDto>();

            // Dedupe by contact. DirectAddress is the primary identifier when set; otherwise the user id.
            foreach (var user in recipientUsers.DistinctBy(user => user.DirectAddress ?? user.Id.ToString()))
            {
                // The contact is resolved after deduplication. A user with no contact for this
                // channel is skipped silently, so the result may hold fewer entries than there are
                // distinct users.
                var contact = ResolveContact(notificationTemplate.Channel, user);
                if (string.IsNullOrWhiteSpace(contact)) continue;

                var displayName = user.DisplayName ?? string.Empty;
                // The base dictionary is copied so that one recipient's name values never leak
                // into another's request. The three initializer entries overwrite any base values
                // under those exact keys, including a userName taken from the entity context or
                // the initiating user.
                var perRecipientVariables = new Dictionary<string, string>(baseVariableValues)
                {
                    ["DisplayName"] = displayName,
                    ["UserName"] = displayName,
                    [UserNameKey] = displayName
                };

                // Only the subject is rendered here, with the per-recipient variables. The request
                // carries no body text, only the template id and the merged variables.
                result.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId = notificationTemplate.Id,
                    Subject = TemplateTextRenderer.Replace(notificationTemplate.Subject, perRecipientVariables),
                    Recipients = new NotificationRecipientDto { ToRecipients = [contact] },
                    Variables = perRecipientVariables
                });
            }

            return result;
        }

        /// <summary>
        /// Picks the right contact field based on the channel. Email uses
        /// <c>user.Email</c>; WhatsApp and SMS combine the per-channel country code and number.
        /// DirectAddress (when set) overrides everything.
        /// </summary>
        private static string? ResolveContact(NotificationChannel channel, UserDbo user)
        {
            // A non-blank DirectAddress is returned as-is for every channel. Channels outside
            // Email, WhatsApp and SMS return null, so those users are skipped by the caller.
            if (!string.IsNullOrWhiteSpace(user.DirectAddress))
                return user.DirectAddress;

            return channel switch
            {
                NotificationChannel.Email => user.Email,
                NotificationChannel.Whatsapp => JoinPhone(user.WhatsappCountryCode, user.WhatsappNumber),
                NotificationChannel.Sms => JoinPhone(user.CountryCode, user.MobileNumber),
                _ => null
            };
        }

        /// <summary>
        /// Concatenates countryCode + number when both are non-whitespace. Skips malformed pairs
        /// (one set, the other empty) and returns null so callers can distinguish "no valid number".
        /// </summary>
        private static string? JoinPhone(string? countryCode, string? number) =>
            !string.IsNullOrWhiteSpace(countryCode) && !string.IsNullOrWhiteSpace(number)
                ? countryCode + number
                : null;

        /// <summary>
        /// Resolves template variable names to their actual values from the inspection entity.
        /// Unknown variable names resolve to an empty string.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(InspectionV2Dbo inspection, List<string> fields, string inspectionLink, string emailFooter, string userName, bool includeLocationInSiteName)
        {
            // Result keys keep the casing from the template, while lookups in the table ignore
            // case. For example, fields ["SiteName", "foo"] produce {"SiteName": site value,
            // "foo": ""}. Because the comparer ignores case, "userName" and "UserName" are one
            // entry, and the indexer-style initializer lets the later assignment overwrite the
            // earlier one instead of throwing.
            var results = new Dictionary<string, string>();

            // Resolver-style dictionary keyed by the canonical (case-insensitive) variable name.
            // Each entry returns a string lazily so we only compute requested fields.
            var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                // Identity / display
                ["uid"] = () => inspection.Uid ?? string.Empty,
                ["inspectionUid"] = () => inspection.Uid ?? string.Empty,
                ["inspectionName"] = () => inspection.Category?.Name ?? inspection.Uid ?? string.Empty,
                ["inspectionType"] = () => inspection.Category?.Name ?? string.Empty,
                ["type"] = () => inspection.Category?.Name ?? string.Empty,

                // State / status
                ["state"] = () => inspection.InspectionState ?? string.Empty,
                ["inspectionState"] = () => inspection.InspectionState ?? string.Empty,
                ["status"] = () => inspection.InspectionState ?? string.Empty,

                // People
                ["initiatedBy"] = () => inspection.InitiatedByUser?.DisplayName ?? string.Empty,
                ["reportedBy"] = () => inspection.InitiatedByUser?.DisplayName ?? string.Empty,
                ["createdBy"] = () => inspection.InitiatedByUser?.DisplayName ?? string.Empty,

                // Dates
                ["createdOn"] = () => inspection.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt"),

                // Org / Site / Category
                ["organisationName"] = () => inspection.Organisation?.OrganisationName ?? string.Empty,
                ["siteName"] = () => ChecksLocationExtractor.GetSiteName(
                    inspection.Site?.LocationName,
                    inspection.Checks?.Checks,
                    includeLocationInSiteName),
                ["categoryName"] = () => inspection.Category?.Name ?? string.Empty,

                // Fields not present on this entity — return empty so the template still renders.
                ["departmentName"] = () => string.Empty,
                ["assetName"] = () => string.Empty,

                // Identifiers (string-cast for token rendering)
                [InspectionIdKey] = () => inspection.Id.ToString(),

                // Caller context — link/footer/username arrive on EntityContext, not on the DB entity.
                [InspectionLinkKey] = () => inspectionLink,
                ["link"] = () => inspectionLink,
                [EmailFooterKey] = () => emailFooter,
                [UserNameKey] = () => userName,
                ["UserName"] = () => userName
            };

            // A name listed twice is resolved twice and written to the same key. Only requested
            // names invoke their resolver, so siteName extraction from the checks runs only when a
            // template asks for it.
            foreach (var fieldName in fields)
            {
                results[fieldName] = resolvers.TryGetValue(fieldName, out var resolver)
                    ? resolver()
                    : string.Empty;
            }

            return results;
        }

        private Dictionary<string, string> ResolveTemplateVariables(NotificationTemplatesDbo notificationTemplate, InspectionV2Dbo inspection, NotificationEventDto request, bool includeLocationInSiteName)
        {
            // A template with no variable string returns an empty dictionary here, and the
            // injected variable resolver is not consulted at all.
            var results = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(notificationTemplate.Variables))
            {
                return results;
            }

            // Link / footer / userName live on EntityContext (caller-supplied), not on InspectionV2Dbo.
            // UserName falls back to the initiating user's display name when the caller didn't pass one.
            var inspectionLink = request.EntityContext.Get(InspectionLinkKey) ?? string.Empty;
            // A missing footer or link becomes an empty string, so every placeholder that refers
            // to them renders as blank rather than failing.
            var emailFooter = request.EntityContext.Get(EmailFooterKey) ?? string.Empty;
            // The caller-supplied user name wins. Otherwise the initiating user's display name is
            // used, and then an empty string. Per-recipient dispatches later replace this value
            // with each recipient's own name.
            var userName = request.EntityContext.Get(UserNameKey)
                           ?? inspection.InitiatedByUser?.DisplayName
                           ?? string.Empty;

            // Empty entries and surrounding spaces are removed. For example, "siteName;
            // createdOn,,link " yields ["siteName", "createdOn", "link"].
            var variableNames = notificationTemplate.Variables
                .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            // The local field values are resolved first. The injected resolver then receives them
            // with the inspection, template and request, and its returned dictionary becomes the
            // base variables for every dispatch.
            results = ResolveFields(inspection, variableNames, inspectionLink, emailFooter, userName, includeLocationInSiteName);
            return _notificationVariableResolver.Resolve(inspection, notificationTemplate, request, results);
        }

        // -----------------------
        // Request Parsing Methods
        // -----------------------

        /// <summary>
        /// Extracts orgId and inspectionId from the request's EntityContext.
        /// Handles both "inspectionId" and "inspectionV2Id" keys from different callers.
        /// </summary>
        private static (int orgId, int inspectionId) ParseContext(string messageId, NotificationEventDto request)
        {
            // "inspectionId" is preferred, and "inspectionV2Id" is read only when it is absent. A
            // non-numeric value makes int.Parse throw FormatException, not the permanent exception
            // used for missing keys.
            var inspectionIdValue = request.EntityContext.Get(InspectionIdKey)
                                    ?? request.EntityContext.Get(InspectionV2IdKey)
                                    ?? throw new PermanentOrchestratorException($"Missing inspectionId in context for message ID {messageId}");
            var inspectionId = int.Parse(inspectionIdValue);

            // The org id is read after the inspection id. When both are missing, the error reports
            // the inspection id.
            var orgIdValue = request.EntityContext.Get(OrgIdKey)
                             ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");

            var orgId = int.Parse(orgIdValue);

            return (orgId, inspectionId);
        }

        // -----------------------
        // Data Fetching Methods
        // -----------------------

        private async Task<InspectionV2Dbo> FetchInspectionAsync(string messageId, int orgId, int inspectionId)
        {
            // The org id is passed along with the inspection id, and a null lookup result becomes
            // a permanent exception naming the inspection id.
            return await _inspectionV2Service.GetByIdAsync(orgId, inspectionId).ConfigureAwait(false)
                   ?? throw new PermanentOrchestratorException($"Inspection V2 ID {inspectionId} not found for message ID {messageId}");
        }

        /// <summary>
        /// Normalizes entity type by trimming it and converting to lowercase.
        /// </summary>
        private static string NormalizeEntityType(string entityType)
        {
            // An empty string matches none of the accepted entity types, so this guard agrees with
            // the early false in CanHandle.
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return string.Empty;
            }

            // Trimming happens before lower-casing. For example, " Inspection_V2\t" becomes
            // "inspection_v2".
            return entityType.Trim().ToLower();
        }

        /// <summary>
        /// Delimiters used to split the comma-separated/semicolon-separated variable string from templates.
        /// </summary>
        private static readonly char[] VariableDelimiters = [',', ';'];
    }
}
