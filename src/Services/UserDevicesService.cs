/*
 * Looks up active devices for a set of users, optionally first narrowing them to users whose
 * notification preferences allow the given organisation and module. Preference filtering is done
 * by the preferences service, and device rows come from the repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;
using Serilog;

namespace TELMEVO.Notification.Orchestrator.Services
{
    public class UserDevicesService(
        ILogger logger,
        IUserDevicesRepository userDevicesRepository,
        INotificationPreferencesService notificationPreferencesService)
        : IUserDevicesService
    {
        /// <summary>
        /// Returns devices without consulting notification preferences.
        /// </summary>
        public async Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds)
        {
            return await userDevicesRepository.GetActiveDevicesByUserIdsAsync(userIds).ConfigureAwait(false);
        }

        public async Task<List<UserDeviceDbo>> GetActiveDevicesForNotificationAsync(List<int> userIds, int orgId, int? acmModuleId)
        {
            // A null or empty list returns an empty list before any preference or repository call.
            if (userIds == null || userIds.Count == 0)
            {
                return [];
            }

            var allowedUserIds = await notificationPreferencesService
                .FilterAllowedUserIdsAsync(userIds, orgId, acmModuleId)
                .ConfigureAwait(false);

            // This count assumes the filter returns a subset: 5 requested and 3 allowed logs 2
            // skipped.
            var filteredCount = userIds.Count - allowedUserIds.Count;
            if (filteredCount > 0)
            {
                logger.Information(
                    $"{filteredCount} of {userIds.Count} recipient(s) have switched " +
                    $"off notifications for module {acmModuleId} in organisation {orgId} - skipping their devices");
            }

            if (allowedUserIds.Count == 0)
            {
                return [];
            }

            return await userDevicesRepository.GetActiveDevicesByUserIdsAsync(allowedUserIds).ConfigureAwait(false);
        }
    }
}
