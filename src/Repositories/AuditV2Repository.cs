/*
 * Loads one active audit that belongs to the given organisation, along with its creator, its
 * organisation and that organisation's timezone, its site and its category. It returns null when
 * no audit matches.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class AuditV2Repository : IAuditV2Repository
{
    private readonly DatabaseContext _databaseContext;

    public AuditV2Repository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// ThenInclude applies to Organisation, so Timezone is loaded through it; the next Include
    /// starts again from the audit. A wrong id, a wrong organisation or an inactive status all give
    /// null.
    /// </summary>
    public async Task<AuditV2Dbo?> GetByIdAsync(int orgId, int auditId)
    {
        var audit =
            await _databaseContext.AuditsV2
                .Where(a => a.Id == auditId &&
                            a.OrganisationId == orgId &&
                            a.Status == RecordStatus.Active)
                .Include(a => a.CreatedByUser)
                .Include(a => a.Organisation)
                .ThenInclude(o => o.Timezone)
                .Include(a => a.Site)
                .Include(a => a.Category)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

        return audit;
    }
}
