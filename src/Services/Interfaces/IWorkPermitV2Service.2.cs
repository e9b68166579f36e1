using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over work permit lookups by organisation and permit id.
/// </summary>
public interface IWorkPermitV2Service
{
    Task<WorkPermitV2Dbo> GetByIdAsync(int orgId, int workPermitId);
}
