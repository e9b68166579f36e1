using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over FIR lookups by organisation and record id.
/// </summary>
public interface IFirService
{
    Task<FirDbo> GetByIdAsync(int orgId, int firId);
}
