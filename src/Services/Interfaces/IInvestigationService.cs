/*
 * Has the same signature as IInvestigationRepository: one investigation by organisation and id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IInvestigationService
    {
        Task<InvestigationDbo> GetByIdAsync(int orgId, int investigationId);
    }
}
