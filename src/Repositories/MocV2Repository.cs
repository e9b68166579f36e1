/*
 * Reads one active Moc V2 record of an organisation with its creator, initiator, organisation and
 * that organisation's timezone, site and category, and reads the record's action checks text from
 * its separate checks row. Department names have no mapped table, so that lookup cannot be
 * answered from this context.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class MocV2Repository : IMocV2Repository
{
    private readonly DatabaseContext _databaseContext;

    public MocV2Repository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// A wrong id, a wrong organisation or an inactive status all give null. Both user navigations
    /// are loaded because the creator and the initiator can be different users.
    /// </summary>
    public async Task<MocV2Dbo?> GetByIdAsync(int orgId, int mocId)
    {
        var moc = await _databaseContext.MocsV2
            .Where(m => m.Id == mocId && m.OrganisationId == orgId && m.Status == RecordStatus.Active)
            .Include(m => m.CreatedByUser)
            .Include(m => m.InitiatedByUser)
            .Include(m => m.Organisation)
                .ThenInclude(o => o.Timezone)
            .Include(m => m.Site)
            .Include(m => m.Category)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return moc;
    }

    /// <summary>
    /// The checks row refers to the Moc by moc_id only, with no navigation, so it is read on its
    /// own. Returns the unparsed action checks text of the active row, or null when there is none.
    /// </summary>
    public async Task<string?> GetActionChecksAsync(int orgId, int mocId)
    {
        var actionChecks = await _databaseContext.MocV2Checks
            .Where(c => c.MocId == mocId && c.OrganisationId == orgId && c.Status == RecordStatus.Active)
            .Select(c => c.ActionChecks)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return actionChecks;
    }

    /// <summary>
    /// The context maps user_departments, which holds only department ids, and no table that gives
    /// a department its name. With nothing to read the names from, the list is always empty, and
    /// the handler's DepartmentName variable renders blank.
    /// </summary>
    public Task<List<string>> GetDepartmentNamesAsync(int orgId, int mocId)
    {
        return Task.FromResult(new List<string>());
    }
}
