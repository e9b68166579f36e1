using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

/// <summary>
/// Forwards work permit reads unchanged; null means nothing matched both ids.
/// </summary>
public class WorkPermitV2Service: IWorkPermitV2Service
{
    private readonly IWorkPermitV2Repository _workPermitV2Repository;

    public WorkPermitV2Service(
        IWorkPermitV2Repository workPermitV2Repository
    )
    {
        _workPermitV2Repository = workPermitV2Repository;
    }

    /// <summary>
    /// Both ids must match the same record, so an id under another organisation returns null.
    /// </summary>
    public async Task<WorkPermitV2Dbo?> GetByIdAsync(int orgId, int workPermitId)
    {
        var result = await _workPermitV2Repository.GetByIdAsync(orgId, workPermitId).ConfigureAwait(false);
        return result;
    }
}
