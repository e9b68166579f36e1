namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

public interface IOrganisationPreferencesRepository
{
    /// <summary>
    /// Null when the organisation has no stored page flags.
    /// </summary>
    Task<string?> GetPageFlagsAsync(int orgId);
}
