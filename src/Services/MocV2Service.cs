/*
 * Passes MocV2 record, action check and department lookups, each keyed by organization and ID,
 * straight through to the repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class MocV2Service : IMocV2Service
{
    private readonly IMocV2Repository _mocV2Repository;

    public MocV2Service(IMocV2Repository mocV2Repository)
    {
        _mocV2Repository = mocV2Repository;
    }

    public async Task<MocV2Dbo?> GetByIdAsync(int orgId, int mocId)
    {
        return await _mocV2Repository.GetByIdAsync(orgId, mocId).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the checks as the repository hands them back, an unparsed string that may be null.
    /// </summary>
    public async Task<string?> GetActionChecksAsync(int orgId, int mocId)
    {
        return await _mocV2Repository.GetActionChecksAsync(orgId, mocId).ConfigureAwait(false);
    }

    /// <summary>
    /// The department names list is returned as the repository builds it, with no filtering or
    /// ordering.
    /// </summary>
    public async Task<List<string>> GetDepartmentNamesAsync(int orgId, int mocId)
    {
        return await _mocV2Repository.GetDepartmentNamesAsync(orgId, mocId).ConfigureAwait(false);
    }
}
