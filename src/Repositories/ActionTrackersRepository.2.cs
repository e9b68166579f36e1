using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class ActionTrackersRepository : IActionTrackersRepository
{
    private readonly DatabaseContext _databaseContext;

    public ActionTrackersRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Returns null when the tracker is inactive or belongs to another organisation, not only when
    /// the id is absent.
    /// </summary>
    public async Task<ActionTrackersDbo?> GetByIdAsync(int orgId, int actionTrackerId)
    {
        // The included navigations are loaded in this single query; anything not included here is
        // not loaded by it.
        var actionTracker = await _databaseContext.ActionTrackers
            .Where(a => a.Id == actionTrackerId && a.OrganisationId == orgId && a.Status == RecordStatus.Active)
            .Include(a => a.ReportedByUser)
            .Include(a => a.Organisation)
            .Include(a => a.Site)
            .Include(a => a.Category)
            .FirstOrDefaultAsync().ConfigureAwait(false);

        return actionTracker;
    }
    /// <summary>
    /// Only active assignee rows count, but the joined user rows are not filtered by status.
    /// </summary>
    public async Task<List<string?>> GetAssigneeEmailsByAlertIdAsync(int actionTrackerId)
    {
        var result = await _databaseContext.ActionTrackersAssignees
            .Where(a => a.ActionTrackerId == actionTrackerId && a.Status == RecordStatus.Active)
            .Join(_databaseContext.Users,
                assignee => assignee.AssignedToUserId,
                user => user.Id,
                (assignee, user) => user.Email
            ).Where(email => email != null)
            .Select(email => email)
            .Distinct()
            .ToListAsync().ConfigureAwait(false); // It will give you the list of user email

        return result;
    }
}
