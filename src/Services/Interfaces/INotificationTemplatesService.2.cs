using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over template lookups, with the same overloads as the repository.
/// </summary>
public interface INotificationTemplatesService
{
    Task<NotificationTemplatesDbo> GetByTemplateIdAsync(int id);
    
    /// <summary>
    /// This overload asks for one exact template version.
    /// </summary>
    Task<NotificationTemplatesDbo> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version);

    Task<NotificationTemplatesDbo> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel);

    /// <summary>
    /// The entity type comes first here, although the method name lists the event type first.
    /// </summary>
    Task<NotificationTemplatesDbo> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType);
}
