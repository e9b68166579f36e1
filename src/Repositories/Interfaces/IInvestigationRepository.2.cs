using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads an investigation record by organisation and investigation id.
/// </summary>
public interface IInvestigationRepository
{
    Task<InvestigationDbo> GetByIdAsync(int orgId, int investigationId);
}
