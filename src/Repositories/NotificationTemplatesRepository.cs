/*
 * Looks up active message templates through the injected database context, skipping any row whose
 * status is not Active. Lookups that are not tied to an exact version return the template with the
 * highest Version among the matches. Each method runs its own query and shares no state beyond the
 * context.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class NotificationTemplatesRepository : INotificationTemplatesRepository
{
    private readonly DatabaseContext _databaseContext;

    public NotificationTemplatesRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Returns null both when no template has this id and when the template exists but is not
    /// Active.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id)
    {
        var template = await _databaseContext.NotificationTemplates
            .Where(t => t.Id == id && t.Status == RecordStatus.Active)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return template;
    }

    /// <summary>
    /// Matches one exact version with no fallback, so an inactive or absent version yields null
    /// even when other versions are active.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version)
    {
        var template = await _databaseContext.NotificationTemplates
            .Where(t => t.EventType == eventType && t.Channel == channel && t.Version == version && t.Status == RecordStatus.Active)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return template;
    }

    /// <summary>
    /// Sorting by Version descending before FirstOrDefaultAsync makes the highest active version
    /// win; for example, with active versions 1 and 4 it returns version 4.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel)
    {
        var template = await _databaseContext.NotificationTemplates
            .Where(t => t.EventType == eventType && t.Channel == channel && t.Status == RecordStatus.Active)
            .OrderByDescending(t => t.Version)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return template;
    }

    /// <summary>
    /// The entity type comes first in the parameter list even though the name puts event type
    /// first, and no channel is filtered, so the highest version across all channels is returned.
    /// </summary>
    public async Task<NotificationTemplatesDbo?> GetByEventTypeAndEntityTypeAsync(string entityType, string eventType)
    {
        var template = await _databaseContext.NotificationTemplates
            .Where(t => t.EntityType == entityType && t.EventType == eventType && t.Status == RecordStatus.Active)
            .OrderByDescending(t => t.Version)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return template;
    }

    /// <summary>
    /// The Contains calls are translated into SQL IN lists, so only matching rows are loaded and
    /// the grouping then runs in memory.
    /// </summary>
    public async Task<List<NotificationTemplatesDbo>> GetByEventTypeAndEntityTypesAndChannelsAsync(IReadOnlyCollection<string> entityTypes, string eventType, IReadOnlyCollection<NotificationChannel> channels)
    {
        var templates = await _databaseContext.NotificationTemplates
            .Where(t => entityTypes.Contains(t.EntityType) && t.EventType == eventType && channels.Contains(t.Channel) && t.Status == RecordStatus.Active)
            .OrderByDescending(t => t.Version)
            .ToListAsync()
            .ConfigureAwait(false);

        // Group by EntityType + Channel and get latest version (first in each group after OrderByDescending)
        var latestTemplates = templates
            .GroupBy(template => new { template.EntityType, template.Channel })
            .Select(group => group.OrderByDescending(template => template.Version).First())
            .ToList();

        // For example, with (Audit, Email) versions 1 and 3 and (Audit, Sms) version 2, the list
        // holds version 3 and version 2; pairs with no active template are simply absent.
        return latestTemplates;
    }
}
