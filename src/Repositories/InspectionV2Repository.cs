/*
 * Loads one active inspection that belongs to the given organisation, along with its initiating
 * user, its organisation, its site, its category and its checks row. It returns null when no
 * inspection matches.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class InspectionV2Repository : IInspectionV2Repository
{
    private readonly DatabaseContext _databaseContext;

    public InspectionV2Repository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// A wrong id, a wrong organisation or an inactive status all give null. The checks row is
    /// loaded so the site name can carry the location held in the checks text.
    /// </summary>
    public async Task<InspectionV2Dbo?> GetByIdAsync(int orgId, int inspectionId)
    {
        var inspection = await _databaseContext.InspectionsV2
            .Where(i => i.Id == inspectionId && i.OrganisationId == orgId && i.Status == RecordStatus.Active)
            .Include(i => i.InitiatedByUser)
            .Include(i => i.Organisation)
            .Include(i => i.Site)
            .Include(i => i.Category)
            .Include(i => i.Checks)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return inspection;
    }
}
