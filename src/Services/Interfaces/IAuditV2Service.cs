/*
 * Has the same signature as IAuditV2Repository: one audit by organisation and id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IAuditV2Service
    {
        Task<AuditV2Dbo> GetByIdAsync(int orgId, int auditId);
    }
}
