namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

public interface IPageFlagsService
{
    /// <summary>
    /// The module id may be null.
    /// </summary>
    Task<bool> IsLocationInNotificationEnabledAsync(int orgId, int? acmModuleId);
}
