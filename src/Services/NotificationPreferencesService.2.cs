using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services
{
    /// <summary>
    /// Applies per-user notification preferences on top of org/module filtering.
    /// </summary>
    public class NotificationPreferencesService(
        INotificationPreferencesRepository notificationPreferencesRepository)
        : INotificationPreferencesService
    {
        public async Task<List<int>> FilterAllowedUserIdsAsync(List<int> userIds, int orgId, int? acmModuleId)
        {
            // Null and empty input both yield a fresh empty list, never null.
            if (userIds == null || userIds.Count == 0)
            {
                return [];
            }

            // Preferences are keyed by module: without a module context there is nothing to
            // filter against, so every recipient stays allowed.
            if (!acmModuleId.HasValue)
            {
                return userIds;
            }

            // One repository call covers the whole batch rather than a lookup per user.
            var optedOutUserIds = await notificationPreferencesRepository.GetOptedOutUserIdsAsync(
                userIds, orgId, acmModuleId.Value).ConfigureAwait(false);

            if (optedOutUserIds.Count == 0)
            {
                // The caller's own list instance is returned when nobody opted out, so callers
                // should not assume a copy.
                return userIds;
            }

            var allowedUserIds = new List<int>();
            // Keeps the original order and any duplicate ids of the input.
            allowedUserIds.AddRange(userIds.Where(id => !optedOutUserIds.Contains(id)));
            return allowedUserIds;
        }
    }
}
