using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads a FIR record by organisation and record id.
/// </summary>
public interface IFirRepository
{  
    Task<FirDbo> GetByIdAsync(int orgId, int firId);
}
