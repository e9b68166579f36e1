/*
 * Loads one SafetyKaizenV2Dbo by organisation id and record id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface ISafetyKaizenV2Repository
    {
        Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int safetyKaizenV2Id);
    }
}
