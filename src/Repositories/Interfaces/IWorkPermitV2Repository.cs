/*
 * Loads one work permit record by organisation id and permit id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IWorkPermitV2Repository
    {
        Task<WorkPermitV2Dbo> GetByIdAsync(int orgId, int workPermitId);
    }
}
