/*
 * Turns a notification event about a work permit v2 record into one dispatch request per reachable
 * recipient. CanHandle matches the entity type; ProcessEventAsync runs HandleAsync, which reads
 * the organisation and permit IDs from the event context, loads the permit, the template and the
 * recipients, fills the template's variables from permit fields through ResolveFields, and copies
 * them into a request per user. A missing ID, permit, template or recipient list stops processing
 * with a PermanentOrchestratorException, and the context is parsed before any service is called.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers
{
    public class WorkPermitV2NotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// Both the singular and the plural entity-type names are routed to this handler.
        /// </summary>
        private const string WorkPermitV2EntityType = "work_permit_v2";
        private const string WorkPermitsV2EntityType = "work_permits_v2";
        private readonly IWorkPermitV2Service _workPermitV2Service;
        private readonly INotificationTemplatesService _notificationTemplatesService;
        private readonly IUsersService _usersService;

        public WorkPermitV2NotificationHandler(
            IWorkPermitV2Service workPermitV2Service,
            INotificationTemplatesService notificationTemplatesService,
            IUsersService usersService)
        {
            _workPermitV2Service = workPermitV2Service;
            _notificationTemplatesService = notificationTemplatesService;
            _usersService = usersService;
        }

        public bool CanHandle(string entityType)
        {
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return false;
            }

            // Trimming and lower-casing make the match ignore case and padding, so "
            // Work_Permits_V2 " is accepted; ToLower uses the current culture.
            var normalized = entityType.Trim().ToLower();
            return normalized == WorkPermitV2EntityType || normalized == WorkPermitsV2EntityType;
        }

        /// <summary>
        /// The returned list can be empty when recipients exist but none of them has an address for
        /// the template's channel.
        /// </summary>
        public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
        {
            var dispatches = await HandleAsync(messageId, request).ConfigureAwait(false);
            return dispatches;
        }

        private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(string messageId, NotificationEventDto request)
        {
            var (orgId, workPermitId) = ParseContext(messageId, request);

            var workPermit = await FetchWorkPermitAsync(messageId, orgId, workPermitId).ConfigureAwait(false);
            // The template is fetched after the permit, so a message with both missing reports the
            // permit.
            var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

            var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(messageId, orgId, request, template).ConfigureAwait(false);
            // DistinctBy keeps the first user for each Id, so a user returned more than once is
            // notified only once.
            recipientUsers = recipientUsers.DistinctBy(x => x.Id).ToList();
            if (recipientUsers == null || recipientUsers.Count == 0)
            {
                throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
            }

            // viewLink wins over workPermitLink; with neither set, every link field resolves to an
            // empty string.
            var viewLink = request.EntityContext.Get("viewLink")
                        ?? request.EntityContext.Get("workPermitLink")
                        ?? string.Empty;
            var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;

            var dispatches = BuildPerRecipientDispatches(template!, recipientUsers, workPermit, viewLink, emailFooter);

            return dispatches;
        }

        private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
            NotificationTemplatesDbo template,
            List<Entities.Models.UserDbo> recipientUsers,
            WorkPermitV2Dbo workPermit,
            string viewLink,
            string emailFooter)
        {
            var dispatches = new List<NotificationDispatcherRequestDto>();
            // Template fields are resolved once here and then copied for each recipient, so permit
            // values are not recomputed per user.
            var baseVariables = new Dictionary<string, string>();

            // A template with no Variables text still gets the three per-user name keys added
            // below.
            if (!string.IsNullOrWhiteSpace(template.Variables))
            {
                // Entries are split on commas or semicolons, trimmed, and empty ones dropped:
                // "siteName; dueDate,,link" gives siteName, dueDate and link.
                var fields = template.Variables
                    .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();
                baseVariables = ResolveFields(workPermit, fields, viewLink, emailFooter);
            }

            foreach (var user in recipientUsers)
            {
                // Email uses the e-mail field, while Whatsapp and Sms join country code and number
                // with no separator, so "+1" and "5550100" give "+15550100"; a missing part, or
                // any other channel, gives null.
                string? address = template.Channel switch
                {
                    Entities.Enums.NotificationChannel.Email
                        => string.IsNullOrWhiteSpace(user.Email) ? null : user.Email,

                    Entities.Enums.NotificationChannel.Whatsapp
                        => string.IsNullOrWhiteSpace(user.WhatsappCountryCode) || string.IsNullOrWhiteSpace(user.WhatsappNumber)
                            ? null
                            : user.WhatsappCountryCode + user.WhatsappNumber,

                    Entities.Enums.NotificationChannel.Sms
                        => string.IsNullOrWhiteSpace(user.CountryCode) || string.IsNullOrWhiteSpace(user.MobileNumber)
                            ? null
                            : user.CountryCode + user.MobileNumber,

                    _
                        => null,
                };

                if (string.IsNullOrWhiteSpace(address))
                {
                    // Users with no address for the channel are skipped without failing the
                    // message.
                    continue;
                }

                // A fresh copy per user keeps one recipient's name out of another's variables.
                var userVariables = new Dictionary<string, string>(baseVariables);
                // These three keys are set after the template fields, so they overwrite any
                // same-named field; all three carry DisplayName.
                userVariables["DisplayName"] = user.DisplayName ?? string.Empty;
                userVariables["UserName"] = user.DisplayName ?? string.Empty;
                userVariables["userName"] = user.DisplayName ?? string.Empty;

                // Each request holds a single address in ToRecipients together with that user's
                // own variables.
                dispatches.Add(new NotificationDispatcherRequestDto
                {
                    TemplateId = template.Id,
                    EventType = template.EventType,
                    Channel = template.Channel,
                    Version = template.Version,
                    Variables = userVariables,
                    Recipients = new NotificationRecipientDto
                    {
                        ToRecipients = [address],
                    },
                });
            }

            return dispatches;
        }

        /// <summary>
        /// Resolvers are matched case-insensitively and invoked only for requested fields, and the
        /// result keeps the template's spelling: ["SiteName", "foo"] gives SiteName mapped to the
        /// site's LocationName and foo mapped to an empty string. The result dictionary is
        /// case-sensitive, so "siteName" and "SiteName" both appear when both are listed.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(
            WorkPermitV2Dbo workPermit,
            List<string> fields,
            string viewLink,
            string emailFooter)
        {
            // Several aliases share one value, for example state, status and workPermitStatus all
            // give WorkPermitState; dueDate is the only optional date and yields an empty string
            // when unset, as do a missing organisation, site or initiating user.
            var fieldResolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["workPermitId"]       = () => workPermit.Id.ToString(),
                ["workPermitV2Id"]     = () => workPermit.Id.ToString(),
                ["uid"]                = () => workPermit.Uid ?? string.Empty,
                ["workPermitUid"]      = () => workPermit.Uid ?? string.Empty,
                ["state"]              = () => workPermit.WorkPermitState ?? string.Empty,
                ["status"]             = () => workPermit.WorkPermitState ?? string.Empty,
                ["workPermitStatus"]   = () => workPermit.WorkPermitState ?? string.Empty,
                ["reportedBy"]         = () => workPermit.InitiatedByUser?.DisplayName ?? string.Empty,
                ["initiatedBy"]        = () => workPermit.InitiatedByUser?.DisplayName ?? string.Empty,
                ["createdBy"]          = () => workPermit.InitiatedByUser?.DisplayName ?? string.Empty,
                ["createdOn"]          = () => FormatDateTime(workPermit.CreatedOn, workPermit),
                ["modifiedOn"]         = () => FormatDateTime(workPermit.ModifiedOn, workPermit),
                ["startDate"]          = () => FormatDateTime(workPermit.StartDate, workPermit),
                ["endDate"]            = () => FormatDateTime(workPermit.EndDate, workPermit),
                ["dueDate"]            = () => workPermit.DueDate.HasValue
                                                ? FormatDateTime(workPermit.DueDate.Value, workPermit)
                                                : string.Empty,
                ["organisationName"]   = () => workPermit.Organisation?.OrganisationName ?? string.Empty,
                ["siteName"]           = () => workPermit.Site?.LocationName ?? string.Empty,
                ["categoryName"]       = () => GetCategoryNames(workPermit),
                ["categoryNames"]      = () => GetCategoryNames(workPermit),
                ["workPermitType"]     = () => GetCategoryNames(workPermit),
                ["viewLink"]           = () => viewLink,
                ["workPermitLink"]     = () => viewLink,
                ["link"]               = () => viewLink,
                ["emailFooter"]        = () => emailFooter,
            };

            var result = new Dictionary<string, string>();
            foreach (var field in fields)
            {
                result[field] = fieldResolvers.TryGetValue(field, out var resolver) ? resolver() : string.Empty;
            }

            return result;
        }

        /// <summary>
        /// workPermitV2Id is preferred over workPermitId, and the permit ID is read before the
        /// organisation ID. int.Parse throws its own FormatException or OverflowException for
        /// non-numeric or out-of-range text, which is not turned into a
        /// PermanentOrchestratorException.
        /// </summary>
        private static (int orgId, int workPermitId) ParseContext(string messageId, NotificationEventDto request)
        {
            var workPermitId = request.EntityContext.Get("workPermitV2Id")
                            ?? request.EntityContext.Get("workPermitId")
                            ?? throw new PermanentOrchestratorException($"Missing workPermitId in context for message ID {messageId}");
            var parsedWorkPermitId = int.Parse(workPermitId);

            var orgIdStr = request.EntityContext.Get("orgId")
                        ?? throw new PermanentOrchestratorException($"Missing orgId in context for message ID {messageId}");
            var orgId = int.Parse(orgIdStr);

            return (orgId, parsedWorkPermitId);
        }

        private async Task<WorkPermitV2Dbo> FetchWorkPermitAsync(string messageId, int orgId, int workPermitId)
        {
            // The lookup is scoped by organisation as well as permit ID, and a null result becomes
            // a permanent exception.
            var workPermit = await _workPermitV2Service.GetByIdAsync(orgId, workPermitId).ConfigureAwait(false);
            return workPermit ?? throw new PermanentOrchestratorException($"Work Permit V2 ID {workPermitId} not found for message ID {messageId}");
        }

        private async Task<NotificationTemplatesDbo> FetchTemplateAsync(string messageId, int? templateId, string? eventType)
        {
            // An explicit TemplateId takes precedence; the event type is consulted only when no ID
            // is given.
            if (templateId.HasValue)
            {
                var template = await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false);
                return template ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
            }

            if (!string.IsNullOrWhiteSpace(eventType))
            {
                // The event-type fallback always looks up the Email channel template.
                var template = await _notificationTemplatesService.GetByEventTypeAndChannelAsync(eventType, Entities.Enums.NotificationChannel.Email).ConfigureAwait(false);
                return template ?? throw new PermanentOrchestratorException($"No email template found for event type {eventType}, message ID {messageId}");
            }

            throw new PermanentOrchestratorException($"No template or event type provided for message ID {messageId}");
        }

        private static string GetCategoryNames(WorkPermitV2Dbo workPermit)
        {
            // A permit with no job types yields an empty category string.
            if (workPermit.JobTypes == null || workPermit.JobTypes.Count == 0)
            {
                return string.Empty;
            }

            // Job types without a named category are skipped, and duplicate names are removed by
            // exact, case-sensitive match in first-seen order: Hot Work, Hot Work, Electrical
            // gives "Hot Work, Electrical".
            return string.Join(", ", workPermit.JobTypes
                .Where(j => j.Category != null && !string.IsNullOrWhiteSpace(j.Category.Name))
                .Select(j => j.Category!.Name)
                .Distinct());
        }

        /// <summary>
        /// The input is treated as UTC and shifted into the organisation's time zone when a code is
        /// set; the code is resolved against the host's time-zone data, and an unknown code or
        /// failed conversion leaves the UTC value.
        /// </summary>
        private static string FormatDateTime(DateTime utcDateTime, WorkPermitV2Dbo workPermit)
        {
            var dt = utcDateTime;
            var timezone = workPermit.Organisation?.Timezone?.TimezoneCode;

            if (!string.IsNullOrEmpty(timezone))
            {
                try
                {
                    var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(timezone);
                    dt = TimeZoneInfo.ConvertTimeFromUtc(dt, tzInfo);
                }
                catch
                {
                    // Ignore timezone conversion errors and just use the UTC time
                }
            }

            // The pattern gives a two-digit day, abbreviated month name, four-digit year and
            // 12-hour time with an AM/PM designator, using the current culture's names.
            return dt.ToString("dd-MMM-yyyy hh:mm tt");
        }

        /// <summary>
        /// Template Variables text may separate field names with either commas or semicolons.
        /// </summary>
        private static readonly char[] VariableDelimiters = [',', ';'];
    }
}
