namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

public interface INotificationPreferencesService
{
    /// <summary>
    /// Unlike the repository, the module id may be null here.
    /// </summary>
    Task<List<int>> FilterAllowedUserIdsAsync(List<int> userIds, int orgId, int? acmModuleId);
}
