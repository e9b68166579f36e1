using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over investigation lookups by organisation and investigation id.
/// </summary>
public interface IInvestigationService
{
    Task<InvestigationDbo> GetByIdAsync(int orgId, int investigationId);
}
