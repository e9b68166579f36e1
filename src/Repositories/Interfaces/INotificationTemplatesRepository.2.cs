using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Template lookups, either by template id or by event type with channel or entity type.
/// </summary>
public interface INotificationTemplatesRepository
{
    Task<NotificationTemplatesDbo> GetByTemplateIdAsync(int id);

    /// <summary>
    /// This overload asks for one exact template version.
    /// </summary>
    Task<NotificationTemplatesDbo> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version);

    /// <summary>
    /// This overload takes no version, so the version it returns is decided by the implementation.
    /// </summary>
    Task<NotificationTemplatesDbo> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel);

    /// <summary>
    /// The entity type comes first here, although the method name lists the event type first.
    /// </summary>
    Task<NotificationTemplatesDbo> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType);
}
