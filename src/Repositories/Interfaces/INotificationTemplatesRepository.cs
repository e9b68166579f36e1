/*
 * Provides template lookups in four forms: by id; by event type and channel, with or without a
 * version; by entity type and event type; and in bulk across several entity types and channels for
 * one event type. The single lookups return a nullable template, and the bulk lookup returns a
 * list.
 */
using System.Collections.Generic;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface INotificationTemplatesRepository
    {
        Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id);
        Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version);
        Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel);
        Task<NotificationTemplatesDbo?> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType);
        Task<List<NotificationTemplatesDbo>> GetByEventTypeAndEntityTypesAndChannelsAsync(IReadOnlyCollection<string> entityTypes, string eventType, IReadOnlyCollection<NotificationChannel> channels);
    }
}
