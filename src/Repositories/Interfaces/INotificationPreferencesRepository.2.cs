namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

public interface INotificationPreferencesRepository
{
    /// <summary>
    /// Returns the subset of userIds that opted out within the given organisation and module.
    /// </summary>
    Task<List<int>> GetOptedOutUserIdsAsync(List<int> userIds, int orgId, int acmModuleId);
}
