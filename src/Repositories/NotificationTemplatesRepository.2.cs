/*
 * Reads notification templates from the database, restricted to Active rows, by id, by event type
 * and channel at an exact or the highest version, or by entity type and event type. Each method
 * issues one query and returns the first matching row or null; none of them filters by
 * organisation.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class NotificationTemplatesRepository(DatabaseContext databaseContext) : INotificationTemplatesRepository
{
    private readonly DatabaseContext _databaseContext = databaseContext;

    public async Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id)
    {
        // Lookup by id alone; a template that exists but is not Active returns null.
        var response = await _databaseContext.NotificationTemplates.Where(t => t.Id == id &&
                                                                               t.Status == RecordStatus.Active)
                                             .FirstOrDefaultAsync()
                                             .ConfigureAwait(false);

        return response;
    }

    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version)
    {
        // Pins an exact version, so an inactive or missing version returns null instead of falling
        // back to another version.
        var response = await _databaseContext.NotificationTemplates.Where(t => t.EventType == eventType &&
                                                                               t.Channel == channel &&
                                                                               t.Version == version &&
                                                                               t.Status == RecordStatus.Active)
                                             .FirstOrDefaultAsync()
                                             .ConfigureAwait(false);

        return response;
    }
    
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel)
    {
        // Sorting by Version descending makes the highest active version win: with active versions
        // 1 and 2 and an inactive 3, this returns version 2.
        var response = await _databaseContext.NotificationTemplates
                                             .Where(t => t.EventType == eventType && t.Channel == channel &&
                                                         t.Status == RecordStatus.Active)
                                             .OrderByDescending(t => t.Version)
                                             .FirstOrDefaultAsync()
                                             .ConfigureAwait(false);

        return response;
    }

    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType)
    {
        // Channel is not part of this filter, so when templates for several channels share the
        // highest version, the query does not fix which one comes back; the parameter order is
        // entity type first, then event type.
        var response = await _databaseContext.NotificationTemplates
                                             .Where(t => t.EntityType == entityType &&
                                                         t.EventType == eventType &&
                                                         t.Status == RecordStatus.Active)
                                             .OrderByDescending(t => t.Version)
                                             .FirstOrDefaultAsync()
                                             .ConfigureAwait(false);

        return response;
    }
}
