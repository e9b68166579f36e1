/*
 * Has the same signature as ISafetyKaizenV2Repository: one record by organisation and id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface ISafetyKaizenV2Service
    {
        Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int safetyKaizenId);
    }
}
