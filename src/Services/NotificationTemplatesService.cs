/*
 * Looks up notification templates by template id, by event type and channel with or without a
 * version, by entity type and event type, or by event type across sets of entity types and
 * channels. Each method passes its arguments unchanged to the templates repository and returns
 * that repository's result as it stands.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;
public class NotificationTemplatesService : INotificationTemplatesService
{
    private readonly INotificationTemplatesRepository _notificationTemplatesRepository;
    public NotificationTemplatesService(INotificationTemplatesRepository notificationTemplatesRepository)
    {
        _notificationTemplatesRepository = notificationTemplatesRepository;
    }

    public async Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id)
    {
        return await _notificationTemplatesRepository.GetByTemplateIdAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// This overload adds a version to the lookup; the overload below passes only event type and
    /// channel, and how a template is picked then is left to the repository.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version)
    {
        return await _notificationTemplatesRepository.GetByEventTypeAndChannelAsync(eventType, channel, version).ConfigureAwait(false);
    }

    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel)
    {
        return await _notificationTemplatesRepository.GetByEventTypeAndChannelAsync(eventType, channel).ConfigureAwait(false);
    }

    /// <summary>
    /// Entity type is passed first and event type second, matching the parameter order here despite
    /// the method name.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType)
    {
        return await _notificationTemplatesRepository.GetByEventTypeAndEntityTypeAsync(entityType, eventType).ConfigureAwait(false);
    }
    /// <summary>
    /// Takes collections of entity types and channels and returns a list of templates instead of a
    /// single nullable template.
    /// </summary>
    public async Task<List<NotificationTemplatesDbo>> GetByEventTypeAndEntityTypesAndChannelsAsync(IReadOnlyCollection<string> entityTypes, string eventType, IReadOnlyCollection<NotificationChannel> channels)
    {
        return await _notificationTemplatesRepository.GetByEventTypeAndEntityTypesAndChannelsAsync(entityTypes, eventType, channels).ConfigureAwait(false);
    }
}
