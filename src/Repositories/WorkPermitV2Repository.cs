/*
 * Loads one active work permit that belongs to the given organisation, along with its initiating
 * user, its organisation and that organisation's timezone, its site, its checks row and its active
 * job types with their categories. It returns null when no permit matches.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class WorkPermitV2Repository : IWorkPermitV2Repository
{
    private readonly DatabaseContext _databaseContext;

    public WorkPermitV2Repository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// A wrong id, a wrong organisation or an inactive status all give null. Job type rows load
    /// whatever their status, so the filtered Include keeps only the active ones; each job type's
    /// category is loaded through ThenInclude for the category names.
    /// </summary>
    public async Task<WorkPermitV2Dbo?> GetByIdAsync(int orgId, int workPermitId)
    {
        var workPermit = await _databaseContext.WorkPermitsV2
            .Where(w => w.Id == workPermitId && w.OrganisationId == orgId && w.Status == RecordStatus.Active)
            .Include(w => w.InitiatedByUser)
            .Include(w => w.Organisation)
                .ThenInclude(o => o.Timezone)
            .Include(w => w.Site)
            .Include(w => w.Checks)
            .Include(w => w.JobTypes.Where(j => j.Status == RecordStatus.Active))
                .ThenInclude(j => j.Category)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return workPermit;
    }
}
