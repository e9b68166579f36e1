using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads a work permit by organisation and permit id.
/// </summary>
public interface IWorkPermitV2Repository
{
    Task<WorkPermitV2Dbo> GetByIdAsync(int orgId, int workPermitId);
}
