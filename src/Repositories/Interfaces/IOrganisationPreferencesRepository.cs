/*
 * Reads organisation-level preferences in one call keyed by organisation id. The result is a plain
 * string, and any JSON parsing is left to the caller.
 */
namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IOrganisationPreferencesRepository
    {
        /// <summary>
        /// Returns the raw JSON string stored in the `page_flags` column for the
        /// given organisation, or null when no preferences row exists for that org.
        /// </summary>
        Task<string> GetPageFlagsAsync(int orgId);
    }
}
