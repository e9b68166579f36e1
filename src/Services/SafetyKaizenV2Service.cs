/*
 * Forwards safety kaizen V2 lookups to its repository unchanged, so any filtering or null handling
 * lives in the repository or the caller.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class SafetyKaizenV2Service: ISafetyKaizenV2Service
{
    private readonly ISafetyKaizenV2Repository _safetyKaizenV2Repository;

    public SafetyKaizenV2Service(
        ISafetyKaizenV2Repository safetyKaizenV2Repository
    )
    {
        _safetyKaizenV2Repository = safetyKaizenV2Repository;
    }

    /// <summary>
    /// A null result is passed through as is, for the caller to handle.
    /// </summary>
    public async Task<SafetyKaizenV2Dbo?> GetByIdAsync(int orgId, int safetyKaizenV2Id)
    {
        return await _safetyKaizenV2Repository.GetByIdAsync(orgId, safetyKaizenV2Id).ConfigureAwait(false);
    }
}
