/*
 * Loads one audit record, looked up by organisation id and audit id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IAuditV2Repository
    {
        Task<AuditV2Dbo> GetByIdAsync(int orgId, int auditId);
    }
}
