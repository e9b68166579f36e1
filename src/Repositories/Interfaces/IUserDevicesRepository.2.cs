using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

public interface IUserDevicesRepository
{
    /// <summary>
    /// Takes user ids and returns their active devices; one user may have several.
    /// </summary>
    Task<List<UserDeviceDbo>> GetActiveDevicesByUserIdsAsync(List<int> userIds);
}
