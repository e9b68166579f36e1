/*
 * Loads one investigation record, looked up by organisation id and investigation id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IInvestigationRepository
    {
        Task<InvestigationDbo> GetByIdAsync(int orgId, int investigationId);
    }
}
