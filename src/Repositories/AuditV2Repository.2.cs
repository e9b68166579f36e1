using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class AuditV2Repository : IAuditV2Repository
{
    private readonly DatabaseContext _databaseContext;

    public AuditV2Repository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Null covers missing, inactive, or other-organisation audits alike.
    /// </summary>
    public async Task<AuditV2Dbo?> GetByIdAsync(int orgId, int auditId)
    {
        var audit = await _databaseContext.AuditsV2
            .Where(a => a.Id == auditId && a.OrganisationId == orgId && a.Status == RecordStatus.Active)
            .Include(a => a.CreatedByUser)
            .Include(a => a.Organisation)
            .ThenInclude(o => o.Timezone)
            .Include(a => a.Site)
            .Include(a => a.Category)
            .FirstOrDefaultAsync().ConfigureAwait(false);

        return audit;
    }
}
