/*
 * Turns a safety_kaizen_v2 notification event into one dispatcher request per recipient.
 * HandleAsync reads the organisation and entity ids from the event's entity context, then loads
 * the Safety Kaizen record and a template. It asks the users service for recipients, and
 * BuildPerRecipientDispatches then fills the template variables once through ResolveFields and
 * copies them for each user with that user's name and channel address. Missing context, records or
 * templates, and an empty recipient list, raise PermanentOrchestratorException. The handler keeps
 * no state beyond its three injected services, so each call stands alone.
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
    /// <summary>
    /// CanHandle lower-cases and trims the entity type before comparing, so " Safety_Kaizen_V2 " is
    /// accepted.
    /// </summary>
    public class SafetyKaizenV2NotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// Loads the Safety Kaizen V2 record by organisation id and record id;
        /// FetchSafetyKaizenAsync turns a null result into a permanent failure.
        /// </summary>
        private readonly ISafetyKaizenV2Service _safetyKaizenV2Service;
        /// <summary>
        /// Looks up the template by explicit id, or otherwise by event type on the Email channel.
        /// </summary>
        private readonly INotificationTemplatesService _notificationTemplatesService;
        /// <summary>
        /// Supplies the recipient users together with their email, WhatsApp and mobile details for
        /// the event and template.
        /// </summary>
        private readonly IUsersService _usersService;

        public SafetyKaizenV2NotificationHandler(
            ISafetyKaizenV2Service safetyKaizenV2Service,
            INotificationTemplatesService notificationTemplatesService,
            IUsersService usersService)
        {
            _safetyKaizenV2Service = safetyKaizenV2Service;
            _notificationTemplatesService = notificationTemplatesService;
            _usersService = usersService;
        }

        /// <inheritdoc/>
        public bool CanHandle(string entityType)
            => entityType.ToLower().Trim() == "safety_kaizen_v2";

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
            // Parsing runs before any service call, so a missing id fails before either record is
            // loaded.
            var (orgId, safetyKaizenId) = ParseContext(messageId, request);

            // --- Fetch domain data ---
            var safetyKaizen = await FetchSafetyKaizenAsync(messageId, orgId, safetyKaizenId).ConfigureAwait(false);
            // The template is fetched before the recipients because GetRecipientsWithDetailsAsync
            // takes it as an argument.
            var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

            // --- Fetch recipients with full details (email, whatsapp, sms) ---
            var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(messageId, orgId, request, template).ConfigureAwait(false);

            // --- Build per-recipient dispatch requests ---
            var recipientUsersList = recipientUsers.DistinctBy(x=>x.Id).ToList();

            // DistinctBy keeps the first user for each Id, so Ids 5, 7, 5 become 5, 7. This check
            // counts users, not addresses: if every user lacks an address for the channel, an
            // empty list is returned and no exception is thrown.
            if (recipientUsersList == null || recipientUsersList.Count == 0)
                throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");

            // A missing viewLink or emailFooter becomes an empty string, so templates that name
            // them still resolve.
            var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
            var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;

            return BuildPerRecipientDispatches(template, recipientUsersList, safetyKaizen, viewLink, emailFooter);
        }

        /// <summary>
        /// Resolves variables once per template (entity data is the same for every recipient),
        /// then builds one NotificationDispatcherRequestDto per recipient with the correct
        /// channel address (email / whatsapp / sms) and personalised DisplayName.
        /// Users without a valid address for the template's channel are silently skipped.
        /// </summary>
        private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
            NotificationTemplatesDbo template,
            List<UserDbo> recipientUsers,
            SafetyKaizenV2Dbo safetyKaizen,
            string viewLink,
            string emailFooter)
        {
            // Resolve template variables once — same value for every recipient
            var resolvedVariables = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(template.Variables))
            {
                // Commas and semicolons both separate names, entries are trimmed and blanks
                // dropped, so "viewLink; createdOn,,uid" yields viewLink, createdOn, uid.
                var fields = template.Variables
                    .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                resolvedVariables = ResolveFields(safetyKaizen, fields, viewLink, emailFooter);
            }

            // Build one dispatch per recipient
            var dispatches = new List<NotificationDispatcherRequestDto>();

            // WhatsApp and SMS addresses join the country code directly to the number, so "+1" and
            // "5550100" give "+15550100". A channel other than the three listed gives no address
            // for anyone and therefore no dispatches. Output order follows recipientUsers.
            foreach (var user in recipientUsers)
            {
                // Pick address for the template's channel
                string? address = template.Channel switch
                {
                    NotificationChannel.Email => string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
                    NotificationChannel.Whatsapp => string.IsNullOrWhiteSpace(user.WhatsappCountryCode)
                                                    || string.IsNullOrWhiteSpace(user.WhatsappNumber) ? null : user.WhatsappCountryCode + user.WhatsappNumber,
                    NotificationChannel.Sms => string.IsNullOrWhiteSpace(user.CountryCode)
                                                    || string.IsNullOrWhiteSpace(user.MobileNumber) ? null : user.CountryCode + user.MobileNumber,
                    _ => null
                };

                // Skip users with no address for the required channel
                if (string.IsNullOrWhiteSpace(address))
                    continue;

                // Copying leaves resolvedVariables untouched for the next user. DisplayName and
                // UserName both take this user's display name and overwrite template values with
                // those exact keys. The keys are case-sensitive, so a template field spelled
                // "displayname" stays beside them with its resolved empty value.
                var personalisedVariables = new Dictionary<string, string>(resolvedVariables)
                {
                    ["DisplayName"] = user.DisplayName ?? string.Empty,
                    ["UserName"] = user.DisplayName ?? string.Empty,
                };

                // Each dispatch carries a single To address, the template's id, event type,
                // channel and version, and its own variables dictionary.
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
        /// Resolves the requested template fields against the Safety-Kaizen-V2 entity and the
        /// event context. Unknown fields resolve to empty string.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(
            SafetyKaizenV2Dbo safetyKaizen,
            List<string> fields,
            string viewLink,
            string emailFooter)
        {
            // Values are wrapped in lambdas so that only requested fields are computed; for
            // example, FormatDateTime runs only when createdOn or modifiedOn is asked for. Lookup
            // ignores case. The pairs state/status and reportedBy/createdBy each return the same
            // value.
            var fieldMap = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["safetyKaizenId"] = () => safetyKaizen.Id.ToString(),
                ["uid"] = () => safetyKaizen.Uid ?? string.Empty,
                ["state"] = () => safetyKaizen.State ?? string.Empty,
                ["status"] = () => safetyKaizen.State ?? string.Empty,
                ["reportedBy"] = () => safetyKaizen.InitiatedByUser?.DisplayName ?? string.Empty,
                ["createdBy"] = () => safetyKaizen.InitiatedByUser?.DisplayName ?? string.Empty,
                ["createdOn"] = () => FormatDateTime(safetyKaizen.CreatedOn, safetyKaizen),
                ["modifiedOn"] = () => FormatDateTime(safetyKaizen.ModifiedOn, safetyKaizen),
                ["organisationName"] = () => safetyKaizen.Organisation?.OrganisationName ?? string.Empty,
                ["siteName"] = () => safetyKaizen.Site?.LocationName ?? string.Empty,
                ["categoryName"] = () => safetyKaizen.Category?.Name ?? string.Empty,
                ["viewLink"] = () => viewLink,
                ["emailFooter"] = () => emailFooter,
            };

            var result = new Dictionary<string, string>();
            foreach (var field in fields)
            {
                // The result key keeps the template's spelling: a field "CreatedOn" matches the
                // createdOn entry but is stored as "CreatedOn". A repeated name simply writes the
                // same value again.
                result[field] = fieldMap.TryGetValue(field, out var resolver)
                    ? resolver()
                    : string.Empty;
            }

            return result;
        }

        // -----------------------------------------------------------------
        // Context parsing
        // -----------------------------------------------------------------

        private static (int OrgId, int SafetyKaizenId) ParseContext(string messageId, NotificationEventDto request)
        {
            // The first present key wins, checked in the order safetyKaizenV2Id, safetyKaizenId,
            // kaizenId. The error message names only the first of them.
            var safetyKaizenId = request.EntityContext.Get("safetyKaizenV2Id")
                                    ?? request.EntityContext.Get("safetyKaizenId")
                                    ?? request.EntityContext.Get("kaizenId")
                                    ?? throw new PermanentOrchestratorException(
                                           $"Missing safetyKaizenV2Id in context for message ID {messageId}");

            // int.Parse throws FormatException for non-numeric text and OverflowException for
            // values outside the int range.
            var parsedKaizen = int.Parse(safetyKaizenId);

            var organisationID = request.EntityContext.Get("orgId")
                                 ?? throw new PermanentOrchestratorException(
                                        $"Missing orgId in context for message ID {messageId}");

            var parsedOrganisationId = int.Parse(organisationID);

            // The organisation id comes first, matching the deconstruction in HandleAsync.
            return (parsedOrganisationId, parsedKaizen);
        }

        /// <summary>
        /// GetByIdAsync takes the organisation id first; a null record becomes a permanent failure
        /// that names the kaizen id.
        /// </summary>
        private async Task<SafetyKaizenV2Dbo> FetchSafetyKaizenAsync(string messageId, int orgId, int safetyKaizenId)
            => await _safetyKaizenV2Service.GetByIdAsync(orgId, safetyKaizenId).ConfigureAwait(false)
               ?? throw new PermanentOrchestratorException(
                      $"Safety Kaizen V2 ID {safetyKaizenId} not found for message ID {messageId}");

        private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string? eventType)
        {
            // An explicit template id takes priority; the event type is used only when no id is
            // given.
            if (templateId.HasValue)
            {
                return await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false)
                       ?? throw new PermanentOrchestratorException(
                              $"No template found for ID {templateId.Value}, message ID {messageId}");
            }

            if (!string.IsNullOrWhiteSpace(eventType))
            {
                // The fallback lookup is fixed to the Email channel. The returned template's
                // Channel then decides which address BuildPerRecipientDispatches picks.
                return await _notificationTemplatesService
                           .GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email)
                           .ConfigureAwait(false)
                       ?? throw new PermanentOrchestratorException(
                              $"No email template found for event type {eventType}, message ID {messageId}");
            }

            // Reached only when the template id is null and the event type is null, empty or
            // whitespace.
            throw new PermanentOrchestratorException(
                $"No template or event type provided for message ID {messageId}");
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private static string FormatDateTime(System.DateTime utcDateTime, SafetyKaizenV2Dbo safetyKaizen)
        {
            var localDateTime = utcDateTime;
            // If the record has no organisation or no timezone, the code is null and the time is
            // formatted unconverted.
            var timezoneCode = safetyKaizen.Organisation?.Timezone?.TimezoneCode;
            if (!string.IsNullOrEmpty(timezoneCode))
            {
                try
                {
                    // FindSystemTimeZoneById throws for an id the host does not know, and
                    // ConvertTimeFromUtc throws if the value's Kind is Local. In either case the
                    // empty catch keeps the original value.
                    var orgTimezone = System.TimeZoneInfo.FindSystemTimeZoneById(timezoneCode);
                    localDateTime = System.TimeZoneInfo.ConvertTimeFromUtc(localDateTime, orgTimezone);
                }
                catch { }
            }
            // This is a 12-hour format, so 14:05 prints as "02:05 PM". Month names and the AM/PM
            // designator come from the current culture, since none is passed.
            return localDateTime.ToString("dd-MMM-yyyy hh:mm tt");
        }

        /// <summary>
        /// Both comma and semicolon are accepted between variable names in template.Variables.
        /// </summary>
        private static readonly char[] VariableDelimiters ={',', ';'};
    }
}
