/*
 * Given user ids, an organisation and an ACM module, returns the user ids that have opted out.
 */
namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface INotificationPreferencesRepository
    {
        Task<List<int>> GetOptedOutUserIdsAsync(List<int> userIds, int orgId, int acmModuleId);
    }
}
