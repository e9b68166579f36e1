/*
 * Exposes a single asynchronous check that returns a bool for an organisation id and an optional
 * ACM module id, so callers can gate one notification type on organisation settings.
 */
namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IPageFlagsService
    {
        /// <summary>
        /// Returns true when the LocationIn notification type should fire for the given
        /// organisation/module combination based on the organisation's JSON page_flags.
        /// </summary>
        /// <param name="orgId">Organisation id used to look up the preferences JSON.</param>
        /// <param name="acmModuleId">
        /// ACM module id for the alert whose location changed.
        /// Pass null when the caller does not target a specific ACM module.
        /// </param>
        Task<bool> IsLocationInNotificationEnabledAsync(int orgId, int? acmModuleId);
    }
}
