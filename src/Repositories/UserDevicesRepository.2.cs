using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    /// <summary>
    /// Read-only access to the <c>user_devices</c> registry (the device-tokens feed).
    /// </summary>
    /// <remarks>
    /// Initializes a new instance of the <see cref="UserDevicesRepository"/> class.
    /// </remarks>
    /// <param name="databaseContext">The database context.</param>
    public class UserDevicesRepository : IUserDevicesRepository
    {
        private readonly DatabaseContext _databaseContext;

        public UserDevicesRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        /// <inheritdoc />
        public async Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds)
        {
            // Null or empty input returns an empty list without querying the database.
            if (userIds == null || userIds.Count == 0)
            {
                return new List<UserDeviceDbo>();
            }

            // Only active devices that are linked to a user and have a non-empty endpoint are
            // returned. An endpoint made only of whitespace passes this filter, so the caller
            // checks again.
            var devices = await _databaseContext.UserDevices
                .Where(d => d.UserId != null
                            && userIds.Contains(d.UserId.Value)
                            && d.Status == true
                            && d.EndPoint != null
                            && d.EndPoint != string.Empty)
                .ToListAsync()
                .ConfigureAwait(false);

            return devices;
        }
    }
}
