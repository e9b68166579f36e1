/*
 * Narrows a list of user IDs to those who have not opted out of notifications for a given module.
 */
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class NotificationPreferencesService : INotificationPreferencesService
{
    private readonly INotificationPreferencesRepository _notificationPreferencesRepository;

    public NotificationPreferencesService(INotificationPreferencesRepository notificationPreferencesRepository)
    {
        _notificationPreferencesRepository = notificationPreferencesRepository;
    }

    public async Task<List<int>> FilterAllowedUserIdsAsync(List<int> userIds, int orgId, int? acmModuleId)
    {
        // Both a null list and an empty list give a new empty list.
        if (userIds == null || userIds.Count == 0) return new List<int>();
        // Without a module ID no opt-out applies, so the caller's own list instance is returned.
        if (!acmModuleId.HasValue) return userIds;

        var optedOutUserIds = await _notificationPreferencesRepository
            .GetOptedOutUserIdsAsync(userIds, orgId, acmModuleId.Value)
            .ConfigureAwait(false);

        // With no opt-outs, the input list instance is returned as is.
        if (optedOutUserIds.Count == 0) return userIds;

        var allowed = new List<int>();
        // Keeps input order and duplicates. For example, users [1, 2, 3] with [2] opted out give
        // [1, 3].
        allowed.AddRange(userIds.Where(id => !optedOutUserIds.Contains(id)));
        return allowed;
    }
}
