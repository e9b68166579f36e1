/*
 * Provides user lookups by one id, by a list of ids, and by role. The role query comes in two
 * forms: one takes optional organisation and site filters, and the other takes a
 * RecipientScopePolicyDto together with a NotificationContextDto.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IUsersRepository
    {
        Task<UserDbo?> GetUserByIdAsync(int id, int? orgId = null);
        Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int? orgId = null, int? siteId = null);
        Task<List<UserDbo>> GetUsersByIdsAsync(List<int> userIds, int? orgId = null);
        Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int orgId, RecipientScopePolicyDto policy, NotificationContextDto context);
    }
}
