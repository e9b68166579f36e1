/*
 * Backs push history in two steps. One query tells which of the given users already have a
 * matching row since a given time, and AddRangeAsync writes new history rows in bulk. The HashSet
 * result gives constant-time membership checks when filtering a user list against it.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IUserPushNotificationHistoryRepository
    {
        /// <summary>
        /// Returns the subset of <paramref name="userIds"/> that already have a history
        /// row for the same (moduleId, notificationType, referenceId) created on or after
        /// <paramref name="since"/>. <paramref name="referenceId"/> is the event-specific
        /// id selected by the caller (e.g. alert_tracker_id, safety_alert_id).
        /// </summary>
        Task<HashSet<int>> GetUserIdsWithRecentRowAsync(List<int> userIds,
            int moduleId, string notificationType, int? referenceId, DateTime since);

        Task AddRangeAsync(List<UserPushNotificationHistoryDbo> rows);
    }
}
