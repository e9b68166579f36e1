/*
 * Reads and writes push notification history through one database context shared by both methods.
 * The lookup returns the users who already have a status-1 row for the same module, notification
 * type and reference id, created at or after a cutoff. The insert adds a batch of history rows and
 * saves them in one call.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    public class UserPushNotificationHistoryRepository : IUserPushNotificationHistoryRepository
    {
        private readonly DatabaseContext _databaseContext;

        public UserPushNotificationHistoryRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        public async Task<HashSet<int>> GetUserIdsWithRecentRowAsync(List<int> userIds, int moduleId, string notificationType, int? referenceId, DateTime since)
        {
            if (userIds == null || userIds.Count == 0)
            {
                return new HashSet<int>();
            }
            // Rows are read without tracking because only user ids are needed. For example, user 7
            // with a status-1 row created after since for the same module, type and reference
            // comes back once, even if it has several such rows.
            var notifiedUserIds = await _databaseContext.UserPushNotificationHistory
            .AsNoTracking()
            .Where(h => userIds.Contains(h.UserId)
                  && h.Status == 1
                  && h.CreatedOn >= since)
            .Where(h => h.ModuleId == moduleId
                  && h.NotificationType == notificationType
                  && h.ReferenceId == referenceId)
            .Select(h => h.UserId)
            .Distinct()
            .ToListAsync()
            .ConfigureAwait(false);

            // The distinct ids are copied into a set so callers can test membership directly.
            var result = new HashSet<int>();
            foreach (var id in notifiedUserIds)
            {
                result.Add(id);
            }
            return result;
        }

        public async Task AddRangeAsync(List<UserPushNotificationHistoryDbo> rows)
        {
            // Null or empty input returns without touching the context.
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            try
            {
                await _databaseContext.UserPushNotificationHistory.AddRangeAsync(rows).ConfigureAwait(false);
                await _databaseContext.SaveChangesAsync().ConfigureAwait(false);
            }
            catch
            {
                // If saving fails, detaching each row stops the shared context from keeping them
                // as Added and writing them again on its next save. The original exception is then
                // rethrown.
                foreach (var row in rows)
                {
                    _databaseContext.Entry(row).State = EntityState.Detached;
                }
                throw;
            }
        }
    }
}
