/*
 * Loads a single active fir record scoped to an organisation, with its creator, organisation, that
 * organisation's timezone, site and category eagerly loaded, so callers can read those navigations
 * without further queries.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class FirRepository(DatabaseContext databaseContext) : IFirRepository
{
    private readonly DatabaseContext _databaseContext = databaseContext;

    public async Task<FirDbo?> GetByIdAsync(int orgId, int firId)
    {
        // A matching id under another organisation, or a record whose status is not Active, yields
        // null rather than an error; ThenInclude hangs Timezone off Organisation, not off the fir
        // itself.
        var fir = await _databaseContext.Firs.Where(f =>
                                                        f.Id == firId && f.OrganisationId == orgId && f.Status == RecordStatus.Active)
                                       .Include(f => f.CreatedByUser)
                                       .Include(f => f.Organisation)
                                       .ThenInclude(o => o.Timezone)
                                       .Include(f => f.Site)
                                       .Include(f => f.Category)
                                       .FirstOrDefaultAsync()
                                       .ConfigureAwait(false);

        return fir;
    }
}
