using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class VisitorManagementRepository : IVisitorManagementRepository
{
    private readonly DatabaseContext _databaseContext;

    public VisitorManagementRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Returns null when no record matches, including when the id belongs to another organisation
    /// or the record is not active.
    /// </summary>
    public async Task<VisitorManagementDbo> GetByIdAsync(int orgId, int visitorManagementId)
    {
        // Organisation, its time zone, site, visitor and person to visit are loaded eagerly in one
        // query, so callers can read them without further database access.
        var visitorManagement = await _databaseContext.VisitorManagements
            .Where(v => v.Id == visitorManagementId && v.OrganisationId == orgId && v.Status == RecordStatus.Active)
            .Include(v => v.Organisation)
                .ThenInclude(o => o.Timezone)
            .Include(v => v.Site)
            .Include(v => v.VisitorUser)
            .Include(v => v.PersonToVisitUser)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        return visitorManagement;
    }
}
