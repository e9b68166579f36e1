/*
 * Turns a safety-kaizen event into dispatch requests. It reads the record and organisation ids
 * from the event context, loads the record and a template, and asks the users service for
 * recipients. The template's variable names are resolved against the loaded record and then passed
 * through the shared variable resolver. Push templates hand the whole recipient list and the
 * variables to the push builder, while other channels produce one request per recipient who has an
 * address on the template's channel. Missing context, record, template or recipients end
 * processing with a PermanentOrchestratorException, except an empty recipient list for a
 * scope-restricted event, which yields no requests.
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
    public class SafetyKaizenV2NotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// Separators allowed in a template's Variables list, so "status; createdOn,,viewLink"
        /// splits into three names once empty entries are dropped and whitespace is trimmed.
        /// </summary>
        private static readonly char[] VariableDelimiters = [',', ';'];

        private readonly ISafetyKaizenV2Service _safetyKaizenV2Service;
        private readonly INotificationTemplatesService _notificationTemplatesService;
        private readonly IUsersService _usersService;
        private readonly INotificationVariableResolver _notificationVariableResolver;
        private readonly IPushDispatchBuilder _pushDispatchBuilder;

        public SafetyKaizenV2NotificationHandler(
            ISafetyKaizenV2Service safetyKaizenV2Service,
            INotificationTemplatesService notificationTemplatesService,
            IUsersService usersService,
            INotificationVariableResolver notificationVariableResolver,
            IPushDispatchBuilder pushDispatchBuilder)
        {
            _safetyKaizenV2Service = safetyKaizenV2Service;
            _notificationTemplatesService = notificationTemplatesService;
            _usersService = usersService;
            _notificationVariableResolver = notificationVariableResolver;
            _pushDispatchBuilder = pushDispatchBuilder;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " Safety_Kaizen_V2 " is accepted.
        /// </summary>
        public bool CanHandle(string entityType) => entityType.ToLower().Trim() == "safety_kaizen_v2";

        /// <summary>
        /// Entry point for events this handler accepts; all the work happens in HandleAsync.
        /// </summary>
        public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
            => await HandleAsync(messageId, request).ConfigureAwait(false);

        private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(string messageId, NotificationEventDto request)
        {
            // The order matters: the ids must come from the context before the record can be
            // loaded, and the recipient lookup needs both the template and the record's site and
            // id.
            var (orgId, safetyKaizenId) = ParseContext(messageId, request);
            var safetyKaizen = await FetchSafetyKaizenAsync(messageId, orgId, safetyKaizenId).ConfigureAwait(false);
            var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

            var recipients = await _usersService.GetRecipientsWithDetailsAsync(
                messageId, orgId, request, template,
                safetyKaizen.SiteId, safetyKaizen.Id).ConfigureAwait(false);

            // Keeps the first user for each Id, so a person returned twice gets one message.
            recipients = recipients.DistinctBy(x => x.Id).ToList();

            if (recipients == null || recipients.Count == 0)
            {
                // An empty list is an accepted outcome when the event limits its audience;
                // otherwise an event with no recipients fails permanently.
                if (NotificationRecipientResolver.IsScopeRestricted(request))
                    return [];
                throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
            }

            // Both values come from the event context and are used only when the template lists
            // viewLink or emailFooter among its variables; absent keys become empty text.
            var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
            var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;

            // For push, the recipient list goes whole to the push builder, so the per-address loop
            // and the DisplayName fields below are not applied here.
            if (template.Channel == NotificationChannel.Push)
            {
                var fieldValues = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(template.Variables))
                {
                    var fields = template.Variables
                        .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToList();
                    fieldValues = ResolveFields(safetyKaizen, fields, viewLink, emailFooter);
                }

                var variables = _notificationVariableResolver.Resolve(safetyKaizen, template, request, fieldValues);
                return await _pushDispatchBuilder.BuildAsync(messageId, orgId, template, recipients, variables, request)
                    .ConfigureAwait(false);
            }

            return BuildPerRecipientDispatches(template, recipients, safetyKaizen, request, viewLink, emailFooter, _notificationVariableResolver);
        }

        /// <summary>
        /// Resolves the template variables once, then copies them for each user who has an address
        /// on the template's channel; users without one are skipped, so the result can be empty
        /// even when recipients were found.
        /// </summary>
        private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
            NotificationTemplatesDbo template,
            List<UserDbo> recipientUsers,
            SafetyKaizenV2Dbo safetyKaizen,
            NotificationEventDto request,
            string viewLink,
            string emailFooter,
            INotificationVariableResolver notificationVariableResolver)
        {
            var baseVariables = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(template.Variables))
            {
                var fields = template.Variables
                    .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                baseVariables = ResolveFields(safetyKaizen, fields, viewLink, emailFooter);
            }

            var resolved = notificationVariableResolver.Resolve(safetyKaizen, template, request, baseVariables);

            var dispatches = new List<NotificationDispatcherRequestDto>();
            foreach (var user in recipientUsers)
            {
                // A non-blank DirectAddress is used as it is for every channel. Otherwise phone
                // addresses are the country code and number joined without a separator, e.g.
                // "91" and "12345" give "9112345"; a blank part, or any channel other than email,
                // WhatsApp or SMS, yields null.
                var address = !string.IsNullOrWhiteSpace(user.DirectAddress) ? user.DirectAddress : template.Channel switch
                {
                    NotificationChannel.Email => string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,
                    NotificationChannel.Whatsapp =>
                        string.IsNullOrWhiteSpace(user.WhatsappCountryCode) || string.IsNullOrWhiteSpace(user.WhatsappNumber)
                            ? null
                            : user.WhatsappCountryCode + user.WhatsappNumber,
                    NotificationChannel.Sms =>
                        string.IsNullOrWhiteSpace(user.CountryCode) || string.IsNullOrWhiteSpace(user.MobileNumber)
                            ? null
                            : user.CountryCode + user.MobileNumber,
                    _ => null
                };

                if (string.IsNullOrWhiteSpace(address))
                    continue;

                // The copy keeps one user's name from carrying into the next user's request.
                var userVariables = new Dictionary<string, string>(resolved);
                userVariables["DisplayName"] = user.DisplayName ?? string.Empty;
                // UserName also carries the display name, so templates may use either placeholder.
                userVariables["UserName"] = user.DisplayName ?? string.Empty;

                dispatches.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId = template.Id,
                    EventType = template.EventType,
                    Channel = template.Channel,
                    Version = template.Version,
                    Subject = TemplateTextRenderer.Replace(template.Subject, userVariables),
                    Variables = userVariables,
                    Recipients = new NotificationRecipientDto { ToRecipients = [address] }
                });
            }

            return dispatches;
        }

        /// <summary>
        /// The lookup ignores case, but result keys keep the template's spelling, so "Status" comes
        /// back under "Status"; names not in the map get empty text. Values are built through
        /// delegates, so only the fields the template asks for are computed, and date formatting
        /// runs only for createdOn or modifiedOn.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(
            SafetyKaizenV2Dbo safetyKaizen,
            List<string> fields,
            string viewLink,
            string emailFooter)
        {
            // Some names share a source: state and status both give State, reportedBy and
            // createdBy both give the initiating user's display name, and a missing related record
            // gives empty text.
            var resolverMap = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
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
            // A name listed twice just overwrites its own entry with the same value.
            foreach (var field in fields)
                result[field] = resolverMap.TryGetValue(field, out var resolver) ? resolver() : string.Empty;
            return result;
        }

        private static (int orgId, int safetyKaizenId) ParseContext(string messageId, NotificationEventDto request)
        {
            // The id is accepted under three keys, tried in this order; the first one present wins
            // even if a later key holds a different value.
            var safetyKaizenIdStr =
                request.EntityContext.Get("safetyKaizenV2Id")
                ?? request.EntityContext.Get("safetyKaizenId")
                ?? request.EntityContext.Get("kaizenId")
                ?? throw new PermanentOrchestratorException($"Missing safetyKaizenV2Id in context for message ID {messageId}");

            // A non-numeric id makes int.Parse throw FormatException rather than
            // PermanentOrchestratorException.
            var safetyKaizenId = int.Parse(safetyKaizenIdStr);
            var orgIdStr = request.EntityContext.Get("orgId")
                ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");
            var orgId = int.Parse(orgIdStr);
            return (orgId, safetyKaizenId);
        }

        private async Task<SafetyKaizenV2Dbo> FetchSafetyKaizenAsync(string messageId, int orgId, int safetyKaizenId)
        {
            // The lookup is scoped by organisation as well as by id, and a null result is treated
            // as a permanent failure.
            var safetyKaizen = await _safetyKaizenV2Service.GetByIdAsync(orgId, safetyKaizenId).ConfigureAwait(false);
            return safetyKaizen ?? throw new PermanentOrchestratorException($"Safety Kaizen V2 ID {safetyKaizenId} not found for message ID {messageId}");
        }

        private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string? eventType)
        {
            // An explicit template id wins over the event type; the event-type lookup fixes the
            // channel to Email.
            if (templateId.HasValue)
            {
                var byTemplateId = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
                return byTemplateId ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
            }
            if (!string.IsNullOrWhiteSpace(eventType))
            {
                var byEventType = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email).ConfigureAwait(false);
                return byEventType ?? throw new PermanentOrchestratorException($"No email template found for event type {eventType}, message ID {messageId}");
            }
            throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
        }

        /// <summary>
        /// Shows a UTC timestamp in the organisation's time zone when one is set; an unknown zone
        /// id or any conversion error leaves the UTC value, so the notification still goes out.
        /// </summary>
        private static string FormatDateTime(DateTime utcDateTime, SafetyKaizenV2Dbo safetyKaizen)
        {
            var convertedTime = utcDateTime;
            var timezoneCode = safetyKaizen.Organisation?.Timezone?.TimezoneCode;
            if (!string.IsNullOrEmpty(timezoneCode))
            {
                try
                {
                    var timezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneCode);
                    convertedTime = TimeZoneInfo.ConvertTimeFromUtc(convertedTime, timezone);
                }
                catch { /* ignore conversion errors */ }
            }
            // The format gives a two-digit day, abbreviated month name, four-digit year and
            // 12-hour time with an AM/PM marker; the month names and marker follow the current
            // culture because no culture is passed.
            return convertedTime.ToString("dd-MMM-yyyy hh:mm tt");
        }
    }
}
