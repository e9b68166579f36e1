/*
 * Offers two device lookups for a list of user ids. The first matches IUserDevicesRepository
 * exactly. The second adds an organisation id and a nullable ACM module id, the same inputs that
 * INotificationPreferencesService.FilterAllowedUserIdsAsync takes.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IUserDevicesService
    {
        /// <summary>
        /// Returns all active push notification devices for the given user IDs
        /// </summary>
        Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds);

        /// <summary>
        /// Returns active push notification devices for the given user IDs,
        /// excluding any users who have opted out of the given notification type
        /// for the matching organisation and ACM module.
        /// </summary>
        Task<List<UserDeviceDbo>> GetActiveDevicesForNotificationAsync(
            List<int> userIds, int orgId, int? acmModuleId);
    }
}
