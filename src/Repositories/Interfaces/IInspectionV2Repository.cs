/*
 * Loads one inspection record, looked up by organisation id and inspection id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IInspectionV2Repository
    {
        Task<InspectionV2Dbo> GetByIdAsync(int orgId, int inspectionId);
    }
}
