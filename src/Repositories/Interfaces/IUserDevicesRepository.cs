/*
 * Looks up devices for push delivery: a list of user ids goes in and UserDeviceDbo rows come out,
 * with no organisation filter in the signature.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IUserDevicesRepository
    {
        /// <summary>
        /// Returns all active push notification devices for the given user IDs.
        /// </summary>
        Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds);
    }
}
