using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads a safety kaizen record by organisation and record id.
/// </summary>
public interface ISafetyKaizenV2Repository
{
    Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int safetyKaizenV2Id);
}
