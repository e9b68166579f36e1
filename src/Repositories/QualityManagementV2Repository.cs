/*
 * Loads one active quality record, along with the rows it refers to, through the injected database
 * context.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class QualityManagementV2Repository : IQualityManagementV2Repository
{
    private readonly DatabaseContext _databaseContext;

    public QualityManagementV2Repository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// The record must match both the id and the organisation, so a record belonging to another
    /// organisation returns null just as a missing one does. The related creator, organisation with
    /// its time zone, site and category are loaded in the same query, so callers can read them
    /// without further queries.
    /// </summary>
    public async Task<QualityManagementV2Dbo?> GetByIdAsync(int orgId, int qualityManagementId)
    {
        var qualityManagement = await _databaseContext.QualityManagementsV2
            .Where(q => q.Id == qualityManagementId && q.OrganisationId == orgId && q.Status == RecordStatus.Active)
            .Include(q => q.CreatedByUser)
            .Include(q => q.Organisation)
                .ThenInclude(o => o.Timezone)
            .Include(q => q.Site)
            .Include(q => q.Category)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return qualityManagement;
    }
}
