/*
 * Passes audit lookups straight through to the repository, returning null when no audit matches
 * the organization and ID.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class AuditV2Service : IAuditV2Service
{
    private readonly IAuditV2Repository _auditV2Repository;

    public AuditV2Service(IAuditV2Repository auditV2Repository)
    {
        _auditV2Repository = auditV2Repository;
    }

    public async Task<AuditV2Dbo?> GetByIdAsync(int orgId, int auditId)
    {
        return await _auditV2Repository.GetByIdAsync(orgId, auditId).ConfigureAwait(false);
    }
}
