/*
 * Where the repository returns opted-out ids, this returns the allowed subset. Its ACM module id
 * is nullable, while the repository's is not.
 */
namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface INotificationPreferencesService
    {
        /// <summary>
        /// Returns the subset of <paramref name="userIds"/> that should receive a
        /// notification of the given alert type (<paramref name="acmModuleId"/> when supplied).
        /// </summary>
        Task<List<int>> FilterAllowedUserIdsAsync(List<int> userIds, int orgId, int? acmModuleId);
    }
}
