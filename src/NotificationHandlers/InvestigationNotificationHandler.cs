/*
 * Builds the outgoing dispatches for an investigation notification event. HandleAsync reads the
 * investigation and organisation ids from the event's EntityContext, loads the investigation and
 * the template, then asks IUsersService for recipients scoped to the investigation's site and id.
 * Template variables are filled from the record and from context strings by ResolveFields, then
 * passed through INotificationVariableResolver. Push templates go to IPushDispatchBuilder, and
 * every other channel goes to RecipientDispatchBuilder. A missing id, record, template or
 * recipient list ends in PermanentOrchestratorException, except that an empty recipient list for a
 * scope-restricted request yields an empty list of dispatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Helpers;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers
{
    /// <summary>
    /// Holds no state beyond the injected services; every lookup and resolution happens anew for
    /// each event passed to ProcessEventAsync.
    /// </summary>
    public class InvestigationNotificationHandler : IEntityTypeNotificationHandler
    {
        /// <summary>
        /// A template's Variables string may mix commas and semicolons, so "uid; siteName,state"
        /// splits into three trimmed names.
        /// </summary>
        private static readonly char[] VariableDelimiters = [',', ';'];

        // Names resolved from EntityContext rather than the Investigation record.
        private static readonly string[] ContextFieldNames = ["injuredCount", "previousApproverName", "reportedBy"];

        private readonly IInvestigationService _investigationService;
        private readonly INotificationTemplatesService _notificationTemplatesService;
        private readonly IUsersService _usersService;
        private readonly INotificationVariableResolver _notificationVariableResolver;
        private readonly IPushDispatchBuilder _pushDispatchBuilder;

        public InvestigationNotificationHandler(
            IInvestigationService investigationService,
            INotificationTemplatesService notificationTemplatesService,
            IUsersService usersService,
            INotificationVariableResolver notificationVariableResolver,
            IPushDispatchBuilder pushDispatchBuilder)
        {
            _investigationService = investigationService;
            _notificationTemplatesService = notificationTemplatesService;
            _usersService = usersService;
            _notificationVariableResolver = notificationVariableResolver;
            _pushDispatchBuilder = pushDispatchBuilder;
        }

        /// <summary>
        /// Lower-cases and trims before comparing, so " Investigation " matches, while any other
        /// spelling, such as a plural, does not.
        /// </summary>
        public bool CanHandle(string entityType) => entityType.ToLower().Trim() == "investigation";

        public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(
            string messageId,
            NotificationEventDto request)
        {
            return await HandleAsync(messageId, request).ConfigureAwait(false);
        }

        private async Task<List<NotificationDispatcherRequestDto>> HandleAsync(
            string messageId,
            NotificationEventDto request)
        {
            // Ids are parsed first, so a malformed event fails before any database call is made.
            var (orgId, investigationId) = ParseContext(messageId, request);

            var investigation = await FetchInvestigationAsync(messageId, orgId, investigationId)
                .ConfigureAwait(false);

            // The template is fetched after the investigation, so a missing investigation is
            // reported even when the template is missing too.
            var template = await FetchTemplateAsync(messageId, request.TemplateId, request.EventType)
                .ConfigureAwait(false);

            // These four context strings default to empty, so templates that reference them render
            // blanks rather than failing; both channel paths below share them.
            var viewLink = request.EntityContext.Get("viewLink") ?? string.Empty;
            var emailFooter = request.EntityContext.Get("emailFooter") ?? string.Empty;
            var incidentDescription = request.EntityContext.Get("incidentDescription") ?? string.Empty;
            var incidentDateTime = request.EntityContext.Get("incidentDateTime") ?? string.Empty;

            // Push and the other channels fetch recipients and resolve variables the same way;
            // they differ only in which builder turns them into dispatches.
            if (template.Channel == NotificationChannel.Push)
            {
                var recipientUsers = await _usersService.GetRecipientsWithDetailsAsync(
                    messageId, orgId, request, template, investigation.SiteId, investigation.Id).ConfigureAwait(false);
                if (recipientUsers == null || recipientUsers.Count == 0)
                {
                    // For a scope-restricted request an empty recipient list means nothing to
                    // send, not an error; any other request with no recipients fails permanently.
                    if (NotificationRecipientResolver.IsScopeRestricted(request))
                        return new List<NotificationDispatcherRequestDto>();
                    throw new PermanentOrchestratorException(
                        $"No recipient addresses found for message ID {messageId}");
                }

                var pushValues = ResolveBaseVariables(
                    template, investigation, request,
                    viewLink, emailFooter, incidentDescription, incidentDateTime,
                    _notificationVariableResolver);
                return await _pushDispatchBuilder.BuildAsync(messageId, orgId, template, recipientUsers, pushValues, request).ConfigureAwait(false);
            }

            var recipients = await _usersService.GetRecipientsWithDetailsAsync(
                messageId, orgId, request, template, investigation.SiteId, investigation.Id).ConfigureAwait(false);

            if (recipients == null || recipients.Count == 0)
            {
                if (NotificationRecipientResolver.IsScopeRestricted(request))
                    return new List<NotificationDispatcherRequestDto>();
                throw new PermanentOrchestratorException(
                    $"No recipient addresses found for message ID {messageId}");
            }

            var baseVariableValues = ResolveBaseVariables(
                template, investigation, request,
                viewLink, emailFooter, incidentDescription, incidentDateTime,
                _notificationVariableResolver);

            // RecipientDispatchBuilder turns the shared variable values and the recipient list
            // into the returned dispatches.
            return RecipientDispatchBuilder.Build(template, recipients, baseVariableValues);
        }

        /// <summary>
        /// Two stages: the template's declared names are filled by ResolveFields, then the whole
        /// dictionary goes to notificationVariableResolver, whose return value is used as the
        /// result. With blank Variables, the resolver starts from an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ResolveBaseVariables(
            NotificationTemplatesDbo template,
            InvestigationDbo investigation,
            NotificationEventDto request,
            string viewLink,
            string emailFooter,
            string incidentDescription,
            string incidentDateTime,
            INotificationVariableResolver notificationVariableResolver)
        {
            var baseVariableValues = new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(template.Variables))
            {
                var templateVariables = template.Variables.Split(
                    VariableDelimiters,
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                baseVariableValues = ResolveFields(
                    investigation, templateVariables,
                    viewLink, emailFooter, incidentDescription, incidentDateTime,
                    request.EntityContext);
            }

            return notificationVariableResolver.Resolve(
                investigation, template, request, baseVariableValues);
        }

        /// <summary>
        /// Every requested name gets an entry keyed by the caller's own spelling: known names match
        /// the resolvers case-insensitively, unknown names map to empty, and context-backed names
        /// are then overwritten by ApplyContextValues. Example: fields ["UID", "reportedBy", "Foo"]
        /// give UID = InvestigationUid, reportedBy = the context's reportedBy value, and Foo = "".
        /// A repeated name collapses into one key.
        /// </summary>
        public static Dictionary<string, string> ResolveFields(
            InvestigationDbo investigation,
            List<string> fields,
            string viewLink,
            string emailFooter,
            string incidentDescription,
            string incidentDateTime,
            EntityContextDto? context = null)
        {
            // The lambdas read navigation properties only when a field asks for them; a null
            // Organisation, Site or Category becomes an empty string.
            var resolvers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["uid"] = () => OrEmpty(investigation.InvestigationUid),
                ["state"] = () => OrEmpty(investigation.InvestigationState),
                ["organisationName"] = () => OrEmpty(investigation.Organisation?.OrganisationName),
                ["siteName"] = () => OrEmpty(investigation.Site?.LocationName),
                ["categoryName"] = () => OrEmpty(investigation.Category?.Name),
                ["viewLink"] = () => viewLink,
                ["emailFooter"] = () => emailFooter,
                ["incidentDescription"] = () => incidentDescription,
                ["incidentDateTime"] = () => incidentDateTime
            };

            // Uses the default case-sensitive comparer, so "siteName" and "SiteName" listed
            // together become two keys holding the same value.
            var result = new Dictionary<string, string>();
            foreach (var field in fields)
                result[field] = resolvers.TryGetValue(field, out var resolve) ? resolve() : string.Empty;

            ApplyContextValues(result, context);

            return result;
        }

        private static string OrEmpty(string? value) => value ?? string.Empty;

        // Fills in the fields that are supplied by EntityContext rather than the record.
        private static void ApplyContextValues(
            Dictionary<string, string> result,
            EntityContextDto? context)
        {
            // Keys are copied to a list first because the loop assigns into result while walking
            // it.
            foreach (var field in result.Keys.ToList())
            {
                var key = Array.Find(ContextFieldNames,
                    name => name.Equals(field, StringComparison.OrdinalIgnoreCase));
                if (key != null)
                    result[field] = context?.Get(key) ?? string.Empty;
            }
        }

        /// <summary>
        /// Both ids must be present in EntityContext, and a missing key throws
        /// PermanentOrchestratorException naming that key. The tuple puts the org id first,
        /// matching the deconstruction in HandleAsync.
        /// </summary>
        private static (int OrgId, int InvestigationId) ParseContext(
            string messageId,
            NotificationEventDto request)
        {
            var investigationIdRaw = request.EntityContext.Get("investigationId")
                ?? throw new PermanentOrchestratorException(
                    $"Missing investigationId in context for message ID {messageId}");
            var investigationId = int.Parse(investigationIdRaw);

            var orgIdRaw = request.EntityContext.Get("orgId")
                ?? throw new PermanentOrchestratorException(
                    $"Missing orgId in context for message ID {messageId}");
            var orgId = int.Parse(orgIdRaw);

            return (orgId, investigationId);
        }

        /// <summary>
        /// The lookup is scoped by organisation as well as by id, and a null result is a permanent
        /// failure.
        /// </summary>
        private async Task<InvestigationDbo> FetchInvestigationAsync(
            string messageId,
            int orgId,
            int investigationId)
        {
            var investigation = await _investigationService
                .GetByIdAsync(orgId, investigationId)
                .ConfigureAwait(false);

            return investigation
                ?? throw new PermanentOrchestratorException(
                    $"Investigation ID {investigationId} not found for message ID {messageId}");
        }

        /// <summary>
        /// An explicit TemplateId wins; otherwise the event type selects a template on the Email
        /// channel only, so an event without a TemplateId never picks a push, SMS or WhatsApp
        /// template here. With neither value, the event is rejected permanently.
        /// </summary>
        private async Task<NotificationTemplatesDbo> FetchTemplateAsync(
            string messageId,
            int? templateId,
            string? eventType)
        {
            if (templateId.HasValue)
            {
                var template = await _notificationTemplatesService
                    .GetByTemplateIdAsync(templateId.Value)
                    .ConfigureAwait(false);

                return template
                    ?? throw new PermanentOrchestratorException(
                        $"No template found for ID {templateId.Value}, message ID {messageId}");
            }

            if (!string.IsNullOrWhiteSpace(eventType))
            {
                var template = await _notificationTemplatesService
                    .GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email)
                    .ConfigureAwait(false);

                return template
                    ?? throw new PermanentOrchestratorException(
                        $"No email template found for event type {eventType}, message ID {messageId}");
            }

            throw new PermanentOrchestratorException(
                $"No template or event type provided for message ID {messageId}");
        }
    }
}
