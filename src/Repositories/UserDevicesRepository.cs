/*
 * Loads, through the injected database context, the device rows that belong to any of the given
 * user ids, are switched on and have a non-empty endpoint.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    public class UserDevicesRepository : IUserDevicesRepository
    {
        private readonly DatabaseContext _databaseContext;

        public UserDevicesRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        public async Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds)
        {
            // A null or empty list returns an empty result without querying the database.
            if (userIds == null || userIds.Count == 0)
            {
                return new List<UserDeviceDbo>();
            }
            // The UserId null test comes before the cast, so the cast only applies to rows that
            // have a user. Contains on the list becomes an IN filter in SQL.
            return await _databaseContext.UserDevices
            .Where(d => d.UserId != null
                      && userIds.Contains((int)d.UserId)
                      && d.Status == true
                      && d.EndPoint != null && d.EndPoint != string.Empty)
            .ToListAsync().ConfigureAwait(false);
        }
    }
}
