/*
 * Has the same signature as IInspectionV2Repository: one inspection by organisation and id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IInspectionV2Service
    {
        Task<InspectionV2Dbo> GetByIdAsync(int orgId, int inspectionId);
    }
}
