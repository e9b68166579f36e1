/*
 * Declares fetching one work permit record by organization and id, with a nullable result.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IWorkPermitV2Service
    {
        Task<WorkPermitV2Dbo?> GetByIdAsync(int orgId, int workPermitId);
    }
}
