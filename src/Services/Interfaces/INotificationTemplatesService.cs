/*
 * Exposes the same five template lookups as INotificationTemplatesRepository, with identical
 * parameters and nullable single results. The bulk lookup takes read-only collections of entity
 * types and channels plus one event type, so a single call can cover every channel for an event.
 */
using System.Collections.Generic;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface INotificationTemplatesService
    {
        Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id);
        Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version);
        Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel);
        Task<NotificationTemplatesDbo?> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType);
        Task<List<NotificationTemplatesDbo>> GetByEventTypeAndEntityTypesAndChannelsAsync(IReadOnlyCollection<string> entityTypes, string eventType, IReadOnlyCollection<NotificationChannel> channels);
    }
}
