using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads an audit record by organisation and audit id.
/// </summary>
public interface IAuditV2Repository
{
    Task<AuditV2Dbo> GetByIdAsync(int orgId, int auditId);
}
