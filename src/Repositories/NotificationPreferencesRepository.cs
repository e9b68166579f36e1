/*
 * Reads user notification opt-outs from the database. It answers which of the given users have
 * switched off notifications for one module within one organisation.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    /// <summary>
    /// Read-only access to per-user, per-module notification opt-outs.
    /// </summary>
    /// <remarks>
    /// Initializes a new instance of the <see cref="NotificationPreferencesRepository"/> class.
    /// </remarks>
    /// <param name="databaseContext">The database context.</param>
    public class NotificationPreferencesRepository : INotificationPreferencesRepository
    {
        private readonly DatabaseContext _databaseContext;

        public NotificationPreferencesRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        /// <inheritdoc />
        public async Task<List<int>> GetOptedOutUserIdsAsync(List<int> userIds, int orgId, int acmModuleId)
        {
            // A null or empty id list returns an empty list without touching the database.
            if (userIds == null || userIds.Count == 0)
            {
                return new List<int>();
            }

            // A user counts as opted out only when an active preference row (Status true)
            // explicitly disallows notifications. A user with no matching row, or only inactive
            // rows, is treated as not opted out.
            var optedOutUserIds = await _databaseContext.UserModuleNotificationPreferences
                .Where(p => userIds.Contains(p.UserId)
                            && p.OrgId == orgId
                            && p.AcmModuleId == acmModuleId
                            && p.IsNotificationAllowed == false
                            && p.Status == true)
                .Select(p => p.UserId)
                .Distinct()
                .ToListAsync()
                .ConfigureAwait(false);

            return optedOutUserIds;
        }
    }
}
