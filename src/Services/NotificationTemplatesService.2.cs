using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

/// <summary>
/// Thin pass-through over the templates repository; every lookup returns null when no template
/// matches, and callers must handle that.
/// </summary>
public class NotificationTemplatesService : INotificationTemplatesService
{
    private readonly INotificationTemplatesRepository _notificationTemplatesRepository;

    public NotificationTemplatesService(
        INotificationTemplatesRepository notificationTemplatesRepository
    )
    {
        _notificationTemplatesRepository = notificationTemplatesRepository;
    }

    public async Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id)
    {
        var result = await _notificationTemplatesRepository.GetByTemplateIdAsync(id).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Pins an explicit template version, while the overload below leaves the version choice to the
    /// repository.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version)
    {
        var result = await _notificationTemplatesRepository.GetByEventTypeAndChannelAsync(eventType, channel, version).ConfigureAwait(false);
        return result;
    }

    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel)
    {
        var result = await _notificationTemplatesRepository.GetByEventTypeAndChannelAsync(eventType, channel).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Parameter order here is entity type then event type, the reverse of the method name, so
    /// check argument order at call sites.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType)
    {
        var result = await _notificationTemplatesRepository.GetByEventTypeAndEntityTypeAsync(entityType, eventType).ConfigureAwait(false);
        return result;
    }
}
