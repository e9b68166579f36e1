/*
 * Looks up one active investigation within an organisation and returns it with its organisation,
 * site and category loaded in the same query, or null when nothing matches.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class InvestigationRepository(DatabaseContext databaseContext) : IInvestigationRepository
{
    private readonly DatabaseContext _databaseContext = databaseContext;

    public async Task<InvestigationDbo?> GetByIdAsync(int orgId, int investigationId)
    {
        // All three conditions must hold, so an id belonging to a different organisation or a
        // non-Active record is treated as absent; unlike the fir lookup, no creator or
        // organisation timezone is requested here.
        var investigation = await _databaseContext.Investigations.Where(i =>
                                                                            i.Id == investigationId && i.OrganisationId == orgId &&
                                                                            i.Status == RecordStatus.Active)
                                                  .Include(i => i.Organisation)
                                                  .Include(i => i.Site)
                                                  .Include(i => i.Category)
                                                  .FirstOrDefaultAsync()
                                                  .ConfigureAwait(false);

        return investigation;
    }
}
