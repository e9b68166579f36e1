using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Looks up users by id, by role, or by a list of ids.
/// </summary>
public interface IUsersRepository
{
    Task<UserDbo> GetUserByIdAsync(int id); 

    /// <summary>
    /// When orgId is null, the lookup is not restricted to one organisation.
    /// </summary>
    Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int? orgId = null);

    Task<List<UserDbo>> GetUsersByIdsAsync(List<int> userIds);
}
