/*
 * Turns a visitor_management notification event into one dispatcher request per recipient.
 * HandleAsync validates the organisation and visitor ids from the entity context, loads the
 * visitor record, and gets a template by id or, failing that, by event type on WhatsApp. It then
 * fetches recipients and drops duplicate users. BuildPerRecipientDispatches resolves the template
 * variables once through ResolveFields and clones them for each user with that user's name and
 * channel address. Missing or non-numeric ids, a missing record or template, and an empty
 * recipient list raise PermanentOrchestratorException. Only the injected services are held, so
 * each call stands alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers
{
    public class VisitorManagementNotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// CanHandle compares this with OrdinalIgnoreCase after trimming, so " VISITOR_MANAGEMENT "
        /// matches.
        /// </summary>
        private const string EntityType = "visitor_management";

        /// <summary>
        /// Loads the visit record by organisation id and visitor management id;
        /// FetchVisitorManagementAsync turns a null result into a permanent failure.
        /// </summary>
        private readonly IVisitorManagementService _visitorManagementService;
        /// <summary>
        /// Looks up the template by explicit id, or otherwise by event type on the WhatsApp
        /// channel.
        /// </summary>
        private readonly INotificationTemplatesService _notificationTemplatesService;
        /// <summary>
        /// Supplies recipient users with their email, WhatsApp and mobile details for the event and
        /// template.
        /// </summary>
        private readonly IUsersService _usersService;

        public VisitorManagementNotificationHandler(
            IVisitorManagementService visitorManagementService,
            INotificationTemplatesService notificationTemplatesService,
            IUsersService usersService)
        {
            _visitorManagementService = visitorManagementService;
            _notificationTemplatesService = notificationTemplatesService;
            _usersService = usersService;
        }

        /// <inheritdoc/>
        public bool CanHandle(string entityType)
        {
            // Null, empty or whitespace input returns false here, before Trim is reached.
            if (string.IsNullOrWhiteSpace(entityType))
                return false;

            return string.Equals(entityType.Trim(), EntityType, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc/>
        public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId,
            NotificationEventDto request)
            => await HandleAsync(messageId, request).ConfigureAwait(false);

        // -----------------------------------------------------------------
        // Orchestration
        // -----------------------------------------------------------------

        private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(string messageId,
            NotificationEventDto request)
        {
            // Parsing fails before any service call when either id is missing or is not a valid
            // int.
            var (orgId, visitorManagementId) = ParseContext(messageId, request);

            // --- Fetch domain data ---
            var visitor = await FetchVisitorManagementAsync(messageId, orgId, visitorManagementId)
                .ConfigureAwait(false);
            // The template is fetched before the recipients because the users service receives it
            // as an argument.
            var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType)
                .ConfigureAwait(false);

            // --- Fetch recipients with full details (email, whatsapp, sms) ---
            var recipientUsers = await _usersService
                .GetRecipientsWithDetailsAsync(messageId, orgId, request, template)
                .ConfigureAwait(false);

            // DistinctBy keeps the first user for each Id, so Ids 3, 8, 3 give 3, 8.
            var recipientUsersList = recipientUsers.DistinctBy(x => x.Id).ToList();

            // This checks users before address filtering. If none of them has an address for the
            // channel, an empty list is returned without an exception.
            if (recipientUsersList == null || recipientUsersList.Count == 0)
                throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");

            // Absent context values become empty strings, so viewLink, link and emailFooter still
            // resolve.
            var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
            var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;

            return BuildPerRecipientDispatches(template, recipientUsersList, visitor, viewLink, emailFooter);
        }

        /// <summary>
        /// Resolves variables once per template (entity data is the same for every recipient),
        /// then builds one dispatch per recipient with the correct channel address and
        /// personalised display name. Users without a valid address for the template's
        /// channel are silently skipped.
        /// </summary>
        private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
            NotificationTemplatesDbo template,
            List<UserDbo> recipientUsers,
            VisitorManagementDbo visitor,
            string viewLink,
            string emailFooter)
        {
            var resolvedVariables = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(template.Variables))
            {
                // Names are split on comma or semicolon, trimmed, and blanks dropped, so
                // "visitorName ; link,," gives visitorName, link.
                var fields = template.Variables
                    .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                resolvedVariables = ResolveFields(visitor, fields, viewLink, emailFooter);
            }

            var dispatches = new List<NotificationDispatcherRequestDto>();

            foreach (var user in recipientUsers)
            {
                // WhatsApp prefers WhatsappCountryCode + WhatsappNumber and falls back to
                // CountryCode + MobileNumber when either WhatsApp part is blank. For example, a
                // user with no WhatsApp number but CountryCode "+1" and MobileNumber "5550100"
                // gets "+15550100". SMS has no such fallback, and any other channel gives null.
                string? address = template.Channel switch
                {
                    NotificationChannel.Email => string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
                    NotificationChannel.Whatsapp =>
                        !string.IsNullOrWhiteSpace(user.WhatsappCountryCode) &&
                        !string.IsNullOrWhiteSpace(user.WhatsappNumber)
                            ? user.WhatsappCountryCode + user.WhatsappNumber
                            : !string.IsNullOrWhiteSpace(user.CountryCode) &&
                              !string.IsNullOrWhiteSpace(user.MobileNumber)
                                ? user.CountryCode + user.MobileNumber
                                : null,
                    NotificationChannel.Sms =>
                        string.IsNullOrWhiteSpace(user.CountryCode) ||
                        string.IsNullOrWhiteSpace(user.MobileNumber)
                            ? null
                            : user.CountryCode + user.MobileNumber,
                    _ => null
                };

                if (string.IsNullOrWhiteSpace(address))
                    continue;

                // The copy leaves resolvedVariables unchanged for the next recipient. The
                // dictionary is case-sensitive, so DisplayName, UserName and userName are three
                // separate keys, all set to this user's name. They replace any template-resolved
                // value stored under those exact spellings.
                var personalisedVariables = new Dictionary<string, string>(resolvedVariables)
                {
                    ["DisplayName"] = user.DisplayName ?? string.Empty,
                    ["UserName"] = user.DisplayName ?? string.Empty,
                    ["userName"] = user.DisplayName ?? string.Empty
                };

                // Adds one dispatch per addressed user, with a single To address and that user's
                // own variable set.
                dispatches.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId = template.Id,
                    EventType = template.EventType,
                    Channel = template.Channel,
                    Version = template.Version,
                    Variables = personalisedVariables,
                    Recipients = new NotificationRecipientDto
                    {
                        ToRecipients = [address]
                    },
                });
            }

            return dispatches;
        }

        /// <summary>
        /// Resolves the requested template fields against the Visitor Management entity and
        /// the event context. Unknown fields resolve to empty string.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(
            VisitorManagementDbo visitor,
            List<string> fields,
            string viewLink,
            string emailFooter)
        {
            // Lambdas defer each lookup until it is requested, so FormatDateTime runs only when
            // createdOn is asked for. Keys match case-insensitively. Several keys share one
            // source: uid and visitorUid, name and visitorName, hostName and personToVisitName,
            // while link mirrors viewLink.
            var fieldMap = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                // Identifiers
                ["visitorManagementId"] = () => visitor.Id.ToString(),
                ["uid"] = () => visitor.Uid ?? string.Empty,
                ["visitorUid"] = () => visitor.Uid ?? string.Empty,

                // General — visitor user's display name
                ["visitorName"] = () => visitor.VisitorUser?.DisplayName ?? string.Empty,
                ["name"] = () => visitor.VisitorUser?.DisplayName ?? string.Empty,

                // Decision aliases — all resolve to the same visitor state value
                ["decision"] = () => visitor.VisitorState ?? string.Empty,
                ["state"] = () => visitor.VisitorState ?? string.Empty,
                ["status"] = () => visitor.VisitorState ?? string.Empty,
                ["visitorState"] = () => visitor.VisitorState ?? string.Empty,

                // General — context/address
                ["siteName"] = () => visitor.Site?.LocationName ?? string.Empty,
                ["organisationName"] = () => visitor.Organisation?.OrganisationName ?? string.Empty,

                // Decision — host being visited
                ["hostName"] = () => visitor.PersonToVisitUser?.DisplayName ?? string.Empty,
                ["personToVisitName"] = () => visitor.PersonToVisitUser?.DisplayName ?? string.Empty,

                // Decision — registration timestamp
                ["createdOn"] = () => FormatDateTime(visitor.CreatedOn, visitor),

                // Dispatch-flow auxiliaries (apply across template types)
                ["viewLink"] = () => viewLink,
                ["link"] = () => viewLink,
                ["emailFooter"] = () => emailFooter
            };

            var result = new Dictionary<string, string>();
            foreach (var field in fields)
            {
                // The stored key keeps the template's spelling: "VisitorName" resolves through the
                // visitorName entry but is stored as "VisitorName". A repeated name just rewrites
                // the same value.
                result[field] = fieldMap.TryGetValue(field, out var resolver)
                    ? resolver()
                    : string.Empty;
            }

            return result;
        }

        // -----------------------------------------------------------------
        // Context parsing
        // -----------------------------------------------------------------

        private static (int OrgId, int VisitorManagementId) ParseContext(string messageId,
            NotificationEventDto request)
        {
            // Only the visitorManagementId key is read; no alternative key names are tried.
            var visitorManagementIdRaw = request.EntityContext.Get("visitorManagementId")
                                         ?? throw new PermanentOrchestratorException(
                                             $"Missing visitorManagementId in context for message ID {messageId}");

            // TryParse rejects non-numeric or out-of-range text, which is then reported as a
            // permanent failure quoting the raw value.
            if (!int.TryParse(visitorManagementIdRaw, out var visitorManagementId))
                throw new PermanentOrchestratorException(
                    $"Invalid visitorManagementId '{visitorManagementIdRaw}' in context for message ID {messageId}");

            var organisationIDRaw = request.EntityContext.Get("orgId")
                                    ?? throw new PermanentOrchestratorException(
                                        $"Missing orgId in context for message ID {messageId}");

            // The organisation id gets the same check, so "abc" or a number beyond int range fails
            // with the raw text in the message.
            if (!int.TryParse(organisationIDRaw, out var organisationId))
                throw new PermanentOrchestratorException(
                    $"Invalid orgId '{organisationIDRaw}' in context for message ID {messageId}");

            // The organisation id comes first, matching the deconstruction in HandleAsync.
            return (organisationId, visitorManagementId);
        }

        /// <summary>
        /// The organisation id is passed first; a null record becomes a permanent failure that
        /// names the visitor management id.
        /// </summary>
        private async Task<VisitorManagementDbo> FetchVisitorManagementAsync(string messageId, int orgId,
            int visitorManagementId)
            => await _visitorManagementService.GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false)
               ?? throw new PermanentOrchestratorException(
                   $"Visitor Management ID {visitorManagementId} not found for message ID {messageId}");

        private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId,
            string? eventType)
        {
            // An explicit template id wins; the event type is used only when no id is given.
            if (templateId.HasValue)
            {
                return await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value)
                           .ConfigureAwait(false)
                       ?? throw new PermanentOrchestratorException(
                           $"No template found for ID {templateId.Value}, message ID {messageId}");
            }

            if (!string.IsNullOrWhiteSpace(eventType))
            {
                // The fallback asks for the WhatsApp channel. The returned template's Channel, not
                // the event, then decides which address branch runs when building dispatches.
                return await _notificationTemplatesService
                           .GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Whatsapp)
                           .ConfigureAwait(false)
                       ?? throw new PermanentOrchestratorException(
                           $"No WhatsApp template found for event type {eventType}, message ID {messageId}");
            }

            // Reached only when the template id is null and the event type is null, empty or
            // whitespace.
            throw new PermanentOrchestratorException(
                $"No template or event type provided for message ID {messageId}");
        }

        private static string FormatDateTime(DateTime utcDateTime, VisitorManagementDbo visitor)
        {
            var localDateTime = utcDateTime;
            // If the record has no organisation or no timezone, the code is null and the timestamp
            // stays unconverted.
            var timezoneCode = visitor.Organisation?.Timezone?.TimezoneCode;
            if (!string.IsNullOrEmpty(timezoneCode))
            {
                try
                {
                    // An unknown timezone id, or a DateTime whose Kind is Local, makes these calls
                    // throw. The empty catch then keeps the original value.
                    var orgTimezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneCode);
                    localDateTime = TimeZoneInfo.ConvertTimeFromUtc(localDateTime, orgTimezone);
                }
                catch
                {
                }
            }

            // dd-MMM-yyyy hh:mm tt uses a 12-hour clock, so 14:05 shows as 02:05 PM. The month
            // abbreviation and AM/PM designator come from the current culture.
            return localDateTime.ToString("dd-MMM-yyyy hh:mm tt");
        }

        /// <summary>
        /// Comma and semicolon are both accepted between variable names in template.Variables.
        /// </summary>
        private static readonly char[] VariableDelimiters = [',', ';'];
    }
}
