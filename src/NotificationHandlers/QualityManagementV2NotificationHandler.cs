/*
 * Turns a quality_management_v2 event into dispatch requests. ProcessEventAsync reads the
 * organisation and record ids from the event context, loads the record and its template, and asks
 * for recipients limited to the record's site and id. The event's parameters, plus a creation
 * stamp in the organisation's local time, go to the variable resolver. The template's channel then
 * picks push building or the general recipient builder. Missing ids, records, templates or
 * recipients raise PermanentOrchestratorException.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Helpers;
using TELMEVO.Notification.Orchestrator.NotificationHandlers.Interfaces;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;
using TELMEVO.Notification.Orchestrator.Services;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class QualityManagementV2NotificationHandler : IEntityTypeNotificationHandler
{
    private readonly IQualityManagementV2Service _qualityManagementV2Service;
    private readonly INotificationTemplatesService _notificationTemplatesService;
    private readonly IUsersService _usersService;
    private readonly INotificationVariableResolver _notificationVariableResolver;
    private readonly IPushDispatchBuilder _pushDispatchBuilder;

    public QualityManagementV2NotificationHandler(
        IQualityManagementV2Service qualityManagementV2Service,
        INotificationTemplatesService notificationTemplatesService,
        IUsersService usersService,
        INotificationVariableResolver notificationVariableResolver,
        IPushDispatchBuilder pushDispatchBuilder
    )
    {
        _qualityManagementV2Service = qualityManagementV2Service;
        _notificationTemplatesService = notificationTemplatesService;
        _usersService = usersService;
        _notificationVariableResolver = notificationVariableResolver;
        _pushDispatchBuilder = pushDispatchBuilder;
    }

    /// <summary>
    /// The type is lowercased and trimmed before comparing, so " Quality_Management_V2 " also
    /// matches.
    /// </summary>
    public bool CanHandle(string entityType)
        => entityType.ToLower().Trim() == "quality_management_v2";

    public async Task<List<NotificationDispatcherRequestDto>> ProcessEventAsync(string messageId, NotificationEventDto request)
    {
        int orgId = GetRequiredId(messageId, request, "orgId");
        int qualityManagementId = GetRequiredId(messageId, request, "qualityManagementId");

        // A record that cannot be found under this organisation is a permanent failure.
        var qualityManagement = await _qualityManagementV2Service.GetByIdAsync(orgId, qualityManagementId).ConfigureAwait(false)
            ?? throw new PermanentOrchestratorException($"Quality Management V2 ID {qualityManagementId} not found " +
                                        $"for message ID {messageId}");

        var template = await FetchTemplateAsync(messageId, request.TemplateId).ConfigureAwait(false);

        var recipientDetails = await _usersService.GetRecipientsWithDetailsAsync(
            messageId, orgId, request, template,
            siteId: qualityManagement.SiteId, recordId: qualityManagement.Id).ConfigureAwait(false);
        // An empty result is a quiet no-op only when the request's recipient scope is restricted.
        // In every other case it is a permanent failure.
        if (recipientDetails == null || recipientDetails.Count == 0)
        {
            if (NotificationRecipientResolver.IsScopeRestricted(request))
            {
                return [];
            }

            throw new PermanentOrchestratorException($"No recipient addresses found for message ID {messageId}");
        }

        // The event parameters are copied into a new dictionary, so adding the stamp leaves the
        // request unchanged. The indexer overwrites any "timestamp" value the event already
        // carried.
        var dynamicOverrides = new Dictionary<string, string>(request.EntityContext.Parameters)
        {
            ["timestamp"] = FormatCreatedOn(qualityManagement)
        };

        var resolvedVariables = _notificationVariableResolver.Resolve(qualityManagement, template, request, dynamicOverrides);

        // Push delivery is built asynchronously and also receives the org id and the request.
        // Every other channel is built directly from the template, recipients and variables.
        if (template.Channel == NotificationChannel.Push)
        {
            return await _pushDispatchBuilder.BuildAsync(
                messageId, orgId, template, recipientDetails, resolvedVariables, request).ConfigureAwait(false);
        }

        return RecipientDispatchBuilder.Build(template, recipientDetails, resolvedVariables);
    }

    private static int GetRequiredId(string messageId, NotificationEventDto request, string key)
    {
        var raw = request.EntityContext.Get(key)
            ?? throw new PermanentOrchestratorException($"Missing {key} in context for message ID {messageId}");
        // A key that is present but not numeric makes int.Parse throw FormatException instead of
        // PermanentOrchestratorException.
        return int.Parse(raw);
    }
    
    private async Task<NotificationTemplatesDbo> FetchTemplateAsync(
        string messageId, int? templateId)
    {
        // A null template id fails before any lookup is made.
        if (!templateId.HasValue)
        {
            throw new PermanentOrchestratorException($"No template ID provided for message ID {messageId}");
        }

        return await _notificationTemplatesService.GetByTemplateIdAsync(templateId.Value).ConfigureAwait(false)
               ?? throw new PermanentOrchestratorException($"No template found for ID {templateId.Value}, message ID {messageId}");
    }

    private static string FormatCreatedOn(QualityManagementV2Dbo qualityManagement)
    {
        // CreatedOn is treated as UTC. It stays in UTC when the organisation, its timezone or the
        // code is missing or empty.
        var value = qualityManagement.CreatedOn;
        var tzCode = qualityManagement.Organisation?.Timezone?.TimezoneCode;

        if (!string.IsNullOrEmpty(tzCode))
        {
            try
            {
                var targetTz = TimeZoneInfo.FindSystemTimeZoneById(tzCode);
                // ConvertTimeFromUtc throws ArgumentException when the value's Kind is Local. The
                // filter below covers that case along with unknown or invalid zone ids, and any
                // other exception still propagates.
                value = TimeZoneInfo.ConvertTimeFromUtc(value, targetTz);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
            {
                // Timezone code not usable — fall through with UTC value.
            }
        }

        // The result has a two-digit day, abbreviated month, four-digit year and a 12-hour time
        // with an AM/PM marker. Month and marker text follow the current culture.
        return value.ToString("dd-MMM-yyyy hh:mm tt");
    }
}
