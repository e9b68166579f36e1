using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over audit lookups by organisation and audit id.
/// </summary>
public interface IAuditV2Service
{
    Task<AuditV2Dbo> GetByIdAsync(int orgId, int auditId);
}
