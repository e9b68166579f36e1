using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

public interface IUserDevicesService
{
    Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds);
    /// <summary>
    /// Takes an organisation and optional module on top of the user ids, unlike
    /// GetActiveDevicesByUserIdsAsync.
    /// </summary>
    Task<List<UserDeviceDbo>> GetActiveDevicesForNotificationAsync(
        List<int> userIds,
        int orgId,
        int? acmModuleId);
}
