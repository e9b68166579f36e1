/*
 * Loads one QualityManagementV2Dbo by organisation id and record id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IQualityManagementV2Repository
    {
        Task<QualityManagementV2Dbo> GetByIdAsync(int orgId, int qualityManagementId);
    }
}
