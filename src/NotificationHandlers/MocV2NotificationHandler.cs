/*
 * Builds the outgoing dispatches for a Moc V2 notification event. ProcessEventAsync reads the Moc
 * and organisation ids from EntityContext, loads the Moc, its template and its site-scoped
 * recipients, then loads the action-checks JSON and the department names to build a
 * MocV2NotificationContext. ResolveBaseVariables turns that context into the event-wide variable
 * set: first the template's declared names, then the full vocabulary, and finally
 * INotificationVariableResolver. Push templates go to IPushDispatchBuilder, while email, SMS and
 * WhatsApp get one dispatch per user with a usable address, each carrying that user's name. Dates
 * are shown in the organisation's timezone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
    public class MocV2NotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// Case-insensitive set, so "MOCV2" and "Moc_V2" both match once CanHandle has trimmed
        /// them.
        /// </summary>
        private static readonly HashSet<string> HandledEntityTypes = new(StringComparer.OrdinalIgnoreCase) { "mocv2", "moc_v2" };
        private static readonly char[] VariableDelimiters = [',', ';'];

        /// <summary>
        /// Applied with the invariant culture in FormatDate, so month names are always English
        /// abbreviations.
        /// </summary>
        private const string DateFormat = "dd-MMM-yyyy";
        /// <summary>
        /// Uses a 12-hour clock with an AM/PM marker; it is used for action and clarification
        /// times, while record dates use DateFormat.
        /// </summary>
        private const string DateTimeFormat = "dd-MMM-yyyy hh:mm tt";
        /// <summary>
        /// A substring that marks a step's Trigger as a clarification, matched case-insensitively,
        /// so "Clarification requested" and "CLARIFY" both qualify.
        /// </summary>
        private const string ClarificationTriggerKeyword = "clarif";

        private readonly IMocV2Service _mocV2Service;
        private readonly IUsersService _usersService;
        private readonly INotificationTemplatesService _notificationTemplatesService;
        private readonly INotificationVariableResolver _notificationVariableResolver;
        private readonly IPushDispatchBuilder _pushDispatchBuilder;

        /// <summary>
        /// Null or whitespace returns false before trimming, so a missing entity type never throws
        /// here.
        /// </summary>
        public bool CanHandle(string entityType) => !string.IsNullOrWhiteSpace(entityType) && HandledEntityTypes.Contains(entityType.Trim());

        public MocV2NotificationHandler(
            IMocV2Service mocV2Service,
            IUsersService usersService,
            INotificationTemplatesService notificationTemplatesService,
            INotificationVariableResolver notificationVariableResolver,
            IPushDispatchBuilder pushDispatchBuilder)
        {
            _mocV2Service = mocV2Service;
            _usersService = usersService;
            _notificationTemplatesService = notificationTemplatesService;
            _notificationVariableResolver = notificationVariableResolver;
            _pushDispatchBuilder = pushDispatchBuilder;
        }

        public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
            string messageId, NotificationEventDto request)
        {
            // A missing Moc stops the event before any template or recipient lookup.
            var (orgId, mocId) = ParseContext(messageId, request);
            var moc = await _mocV2Service.GetByIdAsync(orgId, mocId).ConfigureAwait(false)
                      ?? throw new PermanentOrchestratorException($"Moc V2 ID {mocId} not found for message ID {messageId}");

            var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType).ConfigureAwait(false);

            // Recipients are scoped by the Moc's site and id, so a scoped request reaches the
            // Moc's department, section, area and company links.
            var recipientUsers = await _usersService
                .GetRecipientsWithDetailsAsync(messageId, orgId, request, template, moc.SiteId, moc.Id)
                .ConfigureAwait(false);
            // There is no exemption for scope-restricted requests here: a null or empty list
            // always throws.
            if (recipientUsers == null || recipientUsers.Count == 0)
            {
                throw new PermanentOrchestratorException(
                    $"No recipient addresses found for message ID {messageId}");
            }

            // Recipients are checked before the action checks and departments are loaded, so an
            // event with nobody to notify costs no further queries.
            var actionChecks = await _mocV2Service.GetActionChecksAsync(orgId, mocId).ConfigureAwait(false);
            // Several users may share the latest action step, so every matching department name
            // is joined into one comma-separated value.
            var departmentNames = await _mocV2Service
                .GetDepartmentNamesAsync(orgId, mocId)
                .ConfigureAwait(false);

            // The context gathers everything ResolveFields needs, so field resolution itself
            // performs no I/O.
            var context = new MocV2NotificationContext
            {
                Moc = moc,
                ViewLink = request.EntityContext.Get("viewLink") ?? string.Empty,
                EmailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty,
                DepartmentName = string.Join(", ", departmentNames),
                LatestAction = GetLatestAction(actionChecks, triggerKeyword: null),
                LatestClarification = GetLatestAction(actionChecks, ClarificationTriggerKeyword)
            };

            // Resolved once per event, before the channel branch, so push and per-recipient
            // dispatches start from the same base values.
            var baseVariableValues = ResolveBaseVariables(template, request, context);

            if (template.Channel == NotificationChannel.Push)
            {
                return await _pushDispatchBuilder
                    .BuildAsync(messageId, orgId, template, recipientUsers, baseVariableValues, request)
                    .ConfigureAwait(false);
            }

            // Recipients without an address for the channel are dropped silently, so the returned
            // list may be shorter than recipientUsers, or empty, without any exception.
            return BuildPerRecipientDispatches(template, recipientUsers, baseVariableValues);
        }

        /// <summary>
        /// Resolves the variable values shared by every recipient dispatch of the event: the
        /// template's declared variable list (fields read off the Moc, plus the action/comment
        /// fields resolved from the latest actionChecks step) composed with <see
        /// cref="INotificationVariableResolver"/>'s dynamic <c>${...}</c> vocabulary. Per-recipient
        /// variables (<c>DisplayName</c>, <c>UserName</c>) are added per dispatch in
        /// <see cref="BuildDispatch"/>.
        /// </summary>
        private Dictionary<string, string> ResolveBaseVariables(
            NotificationTemplatesDbo template,
            NotificationEventDto request,
            MocV2NotificationContext context)
        {
            var baseVariableValues = new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(template.Variables))
            {
                var templateVariables = template.Variables.Split(
                    VariableDelimiters,
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                // Keys keep the template's own spelling of each name.
                baseVariableValues = ResolveFields(context, templateVariables);
            }

            // Add the full canonical vocabulary for templates that list only a subset of the
            // available variables. Never overrides a value the template's own declared-variable
            // list already resolved.
            foreach (var entry in ResolveFields(context, MocV2NotificationContext.VocabularyNames))
                baseVariableValues.TryAdd(entry.Key, entry.Value);

            // The vocabulary pass above uses TryAdd on a case-sensitive dictionary, so a template
            // name that differs from a vocabulary name only in case stays as a separate key. The
            // resolver's return value becomes the event's base variables.
            return _notificationVariableResolver.Resolve(
                context.Moc, template, request, baseVariableValues);
        }

        /// <summary>
        /// Builds one email/SMS/WhatsApp dispatch per resolvable recipient address, skipping any
        /// recipient without a usable contact address for the template's channel.
        /// </summary>
        private static List<NotificationDispatcherRequestDto> BuildPerRecipientDispatches(
            NotificationTemplatesDbo template,
            List<UserDbo> recipientUsers,
            Dictionary<string, string> baseVariableValues)
        {
            var dispatches = new List<NotificationDispatcherRequestDto>();
            foreach (var user in recipientUsers)
            {
                // GetContactAddress has no Push branch and would return null, but push templates
                // return earlier in ProcessEventAsync.
                var address = GetContactAddress(template.Channel, user);
                if (address != null)
                    dispatches.Add(BuildDispatch(template, user, address, baseVariableValues));
            }

            return dispatches;
        }

        /// <summary>
        /// Builds one dispatch envelope per recipient — only its own delivery address goes in
        /// <c>Recipients.ToRecipients</c>, never the full set — with that recipient's name layered
        /// over the event-wide <paramref name="baseVariableValues"/>.
        /// </summary>
        private static NotificationDispatcherRequestDto BuildDispatch(
            NotificationTemplatesDbo template,
            UserDbo recipient,
            string address,
            Dictionary<string, string> baseVariableValues)
        {
            // A fresh copy is made for each recipient so one user's name never lands in another's
            // variables; these two entries override any same-named entry in the base set.
            var variables = new Dictionary<string, string>(baseVariableValues)
            {
                ["DisplayName"] = Text(recipient.DisplayName),
                ["UserName"] = Text(recipient.DisplayName)
            };

            return new NotificationDispatcherRequestDto
            {
                TemplateId = template.Id,
                EventType = template.EventType,
                Channel = template.Channel,
                Version = template.Version,
                Subject = TemplateTextRenderer.Replace(template.Subject, variables),
                Variables = variables,
                Recipients = new NotificationRecipientDto { ToRecipients = [address] }
            };
        }

        /// <summary>
        /// Delivery address for <paramref name="user"/> on <paramref name="channel"/>, or
        /// <c>null</c> when the user has no usable address (blank email, or a missing/blank
        /// country code or phone number for SMS/WhatsApp).
        /// </summary>
        private static string? GetContactAddress(NotificationChannel channel, UserDbo user) => channel switch
        {
            NotificationChannel.Email => NullIfBlank(user.Email),
            NotificationChannel.Whatsapp => JoinPhone(user.WhatsappCountryCode, user.WhatsappNumber),
            NotificationChannel.Sms => JoinPhone(user.CountryCode, user.MobileNumber),
            _ => null
        };

        private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// Joined with no separator, so country code "+1" and number "5550100" give "+15550100"; if
        /// either part is blank the result is null and the user is skipped.
        /// </summary>
        private static string? JoinPhone(string? countryCode, string? number) =>
            !string.IsNullOrWhiteSpace(countryCode) && !string.IsNullOrWhiteSpace(number)
                ? countryCode + number
                : null;

        private static string Text(string? value) => value ?? string.Empty;

        /// <summary>
        /// Resolves the requested vocabulary fields against a <see cref="MocV2NotificationContext"/>.
        /// Date-valued fields (<c>CreatedOn</c>, <c>MocStartDate</c>, <c>MocEndDate</c>,
        /// <c>DueDate</c>, <c>ActionOn</c>, <c>ClarificationOn</c>) are converted from UTC into the
        /// Moc's organisation timezone before display; every other field is a record value, an
        /// action-step value, or a context-provided value and is surfaced verbatim. Unknown fields
        /// resolve to an empty string.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(
            MocV2NotificationContext context,
            IEnumerable<string> fields)
        {
            var moc = context.Moc;

            // All vocabulary values are computed on every call, whatever fields are requested.
            // Lookup into values is case-insensitive, but result keys keep the caller's spelling.
            // Example: fields ["mocuid", "Nope"] give {"mocuid": the Moc's MocUid, "Nope": ""}.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddRecordFields(values, moc);
            AddNameFields(values, moc);
            AddDateFields(values, context);
            AddActionFields(values, context);
            // Set after the helper calls, so these context values take precedence over any
            // same-named entry a helper wrote.
            values["DepartmentName"] = context.DepartmentName;
            values["ViewLink"] = context.ViewLink;
            values["EmailFooter"] = context.EmailFooter;

            var result = new Dictionary<string, string>();
            foreach (var field in fields)
            {
                result[field] = values.GetValueOrDefault(field, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Each null record value becomes an empty string, so every key is always present.
        /// </summary>
        private static void AddRecordFields(Dictionary<string, string> values, MocV2Dbo moc)
        {
            values["MocUid"] = Text(moc.MocUid);
            values["Description"] = Text(moc.Description);
            values["CategoryOfChange"] = Text(moc.CategoryOfChange);
            values["Status"] = Text(moc.MocState);
        }

        private static void AddNameFields(Dictionary<string, string> values, MocV2Dbo moc)
        {
            // Names come from related entities; when a relation is null the field is blank rather
            // than missing.
            values["CategoryName"] = Text(moc.Category?.Name);
            values["SiteName"] = Text(moc.Site?.LocationName);
            values["OrganisationName"] = Text(moc.Organisation?.OrganisationName);
            values["CreatedBy"] = Text(moc.CreatedByUser?.DisplayName);
            values["InitiatedBy"] = Text(moc.InitiatedByUser?.DisplayName);
        }

        private static void AddDateFields(Dictionary<string, string> values, MocV2NotificationContext context)
        {
            var moc = context.Moc;
            // Read once and passed to every FormatDate call; a Moc without a loaded organisation
            // or timezone shows all its dates in UTC.
            var timezoneCode = moc.Organisation?.Timezone?.TimezoneCode;

            values["CreatedOn"] = FormatDate(moc.CreatedOn, timezoneCode, DateFormat);
            values["MocStartDate"] = FormatDate(moc.MocStartDate, timezoneCode, DateFormat);
            // DueDate below copies this entry, so this assignment must come first.
            values["MocEndDate"] = FormatDate(moc.MocEndDate, timezoneCode, DateFormat);

            // `DueDate` is the same record field as `MocEndDate`. A Moc with no end date
            // resolves to an empty string rather than being omitted, matching every other
            // field resolved here.
            values["DueDate"] = values["MocEndDate"];

            // Both times come from the steps chosen by GetLatestAction; with no qualifying step,
            // or a step with no time, the value is empty.
            values["ActionOn"] = FormatDate(context.LatestAction?.ActedOn, timezoneCode, DateTimeFormat);
            values["ClarificationOn"] = FormatDate(context.LatestClarification?.ActedOn, timezoneCode, DateTimeFormat);
        }

        private static void AddActionFields(Dictionary<string, string> values, MocV2NotificationContext context)
        {
            // Empty strings when the action checks hold no qualifying step.
            values["ActionBy"] = Text(context.LatestAction?.UserName);
            values["Comment"] = Text(context.LatestAction?.Comments);
            values["ClarificationBy"] = Text(context.LatestClarification?.UserName);
            values["Clarification"] = Text(context.LatestClarification?.Comments);
        }

        /// <summary>
        /// Returns the latest action/clarification step from the <c>ActionsTaken</c> array of the
        /// Moc's action checks JSON. When a <paramref name="triggerKeyword"/> is supplied, only
        /// steps whose <c>Trigger</c> contains it (case-insensitive) qualify; passing <c>null</c>
        /// matches any step, which is the general "latest action", while <c>"clarif"</c> selects
        /// the latest clarification step. The step with the greatest <c>ActedOn</c> timestamp
        /// (falling back to <c>Timestamp</c>) wins. Returns <c>null</c> when the JSON is blank or
        /// malformed or no step qualifies.
        /// </summary>
        public static MocV2Action? GetLatestAction(string? actionChecksJson, string? triggerKeyword)
        {
            if (string.IsNullOrWhiteSpace(actionChecksJson))
            {
                return null;
            }

            JArray? steps;
            try
            {
                // Non-object JSON text, such as a top-level array, makes JObject.Parse throw a
                // JsonReaderException, which is caught as a JsonException; an ActionsTaken that is
                // missing or not an array leaves steps null.
                steps = JObject.Parse(actionChecksJson)["ActionsTaken"] as JArray;
            }
            catch (JsonException)
            {
                return null;
            }

            if (steps == null)
            {
                return null;
            }

            MocV2Action? latest = null;
            // Walking from the end with a strict comparison means ties go to the later array
            // entry, and among untimed steps the last one is kept. Example: ActedOn values T1, T2,
            // T1 with T2 the latest pick index 1; three untimed steps pick index 2.
            for (var index = steps.Count - 1; index >= 0; index--)
            {
                // Entries that are not objects, such as strings or nulls, are skipped.
                if (steps[index] is not JObject step)
                {
                    continue;
                }

                var trigger = step.Value<string>("Trigger");
                if (!TriggerMatches(trigger, triggerKeyword))
                {
                    continue;
                }

                var candidate = new MocV2Action
                {
                    UserName = step.Value<string>("UserName"),
                    Trigger = trigger,
                    Comments = step.Value<string>("Comments"),
                    ActedOn = step.Value<DateTime?>("ActedOn") ?? step.Value<DateTime?>("Timestamp")
                };

                if (latest == null || IsLater(candidate.ActedOn, latest.ActedOn))
                {
                    latest = candidate;
                }
            }

            return latest;
        }

        private static bool TriggerMatches(string? trigger, string? keyword)
        {
            if (keyword == null)
            {
                return true;
            }

            // A step with no Trigger never matches a non-null keyword.
            return trigger?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// <c>true</c> when <paramref name="candidate"/> is strictly later than
        /// <paramref name="current"/>. A step with no timestamp never displaces a timed one,
        /// and the first timed step displaces a timeless one.
        /// </summary>
        private static bool IsLater(DateTime? candidate, DateTime? current)
        {
            if (candidate == null)
            {
                return false;
            }

            return current == null || candidate.Value > current.Value;
        }

        /// <summary>
        /// Converts a nullable UTC <see cref="DateTime"/> into the given organisation timezone and
        /// formats it with <paramref name="format"/> (invariant culture). A blank timezone, or one
        /// that <see cref="TimeZoneInfo.FindSystemTimeZoneById(string)"/> cannot resolve, falls
        /// back to UTC. A <c>null</c> input yields an empty string.
        /// </summary>
        private static string FormatDate(DateTime? utcValue, string? timezoneCode, string format)
        {
            if (utcValue == null)
            {
                return string.Empty;
            }

            var date = utcValue.Value;
            if (!string.IsNullOrEmpty(timezoneCode))
            {
                try
                {
                    // Unspecified or Local values are relabelled as UTC without shifting the clock
                    // time, because ConvertTimeFromUtc rejects a Local kind with an
                    // ArgumentException.
                    var utc = date.Kind == DateTimeKind.Utc
                        ? date
                        : DateTime.SpecifyKind(date, DateTimeKind.Utc);
                    var tz = TimeZoneInfo.FindSystemTimeZoneById(timezoneCode);
                    // Example: 18:30 UTC in a zone at UTC+05:30 becomes midnight of the next day,
                    // shown as 12:00 AM under DateTimeFormat.
                    date = TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
                }
                catch (TimeZoneNotFoundException) { /* fall back to UTC */ }
                catch (InvalidTimeZoneException) { /* fall back to UTC */ }
            }

            return date.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the Moc V2 id and org id from the entity context. The Moc id is read from the
        /// key <c>"mocId"</c>, falling back to <c>"sourceRecordId"</c>.
        /// </summary>
        private static (int OrgId, int MocId) ParseContext(string messageId, NotificationEventDto request)
        {
            var mocIdRaw = request.EntityContext.Get("mocId")
                           ?? request.EntityContext.Get("sourceRecordId")
                           ?? throw new PermanentOrchestratorException(
                               $"Missing mocId in context for message ID {messageId}");

            var orgIdRaw = request.EntityContext.Get("orgId")
                           ?? throw new PermanentOrchestratorException(
                               $"Missing orgId in context for message ID {messageId}");

            // TryParse turns non-numeric ids into a permanent error instead of a FormatException.
            // Evaluation short-circuits, so orgId is not parsed when mocId fails, yet the message
            // quotes both raw strings, e.g. mocId "12a" and orgId "7".
            if (!int.TryParse(mocIdRaw, out var mocId) || !int.TryParse(orgIdRaw, out var orgId))
            {
                throw new PermanentOrchestratorException(
                    $"Invalid mocId '{mocIdRaw}' or orgId '{orgIdRaw}' for message ID {messageId}");
            }

            return (orgId, mocId);
        }

        private async Task<NotificationTemplatesDbo> FetchTemplateAsync(
            string messageId, int? templateId, string? eventType)
        {
            NotificationTemplatesDbo? template;

            // TemplateId takes precedence; the event-type fallback looks only at the Email
            // channel.
            if (templateId.HasValue)
            {
                template = await _notificationTemplatesService
                    .GetByTemplateIdAsync(templateId.Value)
                    .ConfigureAwait(false);
            }
            else if (!string.IsNullOrWhiteSpace(eventType))
            {
                template = await _notificationTemplatesService
                    .GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email)
                    .ConfigureAwait(false);
            }
            else
            {
                throw new PermanentOrchestratorException(
                    $"Moc V2 message ID {messageId} has neither a TemplateId nor an EventType");
            }

            // One null check covers both lookups; the message prints both inputs, with a blank
            // where TemplateId or EventType is null.
            return template ?? throw new PermanentOrchestratorException(
                $"No Moc V2 notification template found (TemplateId={templateId}, " +
                $"EventType={eventType}) for message ID {messageId}");
        }
    }
}
