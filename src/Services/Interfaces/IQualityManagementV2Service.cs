/*
 * Has the same signature as IQualityManagementV2Repository: one record by organisation and id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IQualityManagementV2Service
    {
        Task<QualityManagementV2Dbo> GetByIdAsync(int orgId, int qualityManagementId);
    }
}
