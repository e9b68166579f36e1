using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over safety kaizen lookups by organisation and record id.
/// </summary>
public interface ISafetyKaizenV2Service
{
    Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int safetyKaizenId);
}
