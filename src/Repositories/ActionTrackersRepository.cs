/*
 * Reads action tracker records and their assignees' e-mail addresses through the injected
 * DatabaseContext. One query loads a single active tracker scoped to an organisation, together
 * with its reporter, organisation, site and category. Another turns active assignee rows into
 * distinct, non-null user e-mail addresses. Neither throws when nothing matches; they return null
 * or an empty list instead.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class ActionTrackersRepository : IActionTrackersRepository
{
    private readonly DatabaseContext _databaseContext;

    public ActionTrackersRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Returns null when the id is unknown, belongs to another organisation, or is not Active, and
    /// the caller cannot tell these cases apart. The Include calls load the related records in the
    /// same query.
    /// </summary>
    public async Task<ActionTrackersDbo?> GetByIdAsync(int orgId, int actionTrackerId)
    {
        var actionTracker =
            await _databaseContext.ActionTrackers
                .Where(a => a.Id == actionTrackerId &&
                            a.OrganisationId == orgId &&
                            a.Status == RecordStatus.Active)
                .Include(a => a.ReportedByUser)
                .Include(a => a.Organisation)
                .Include(a => a.Site)
                .Include(a => a.Category)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

        return actionTracker;
    }

    /// <summary>Resolves every assignee of an Action Tracker to the email address their notification should be sent to.</summary>
    public async Task<List<string>> GetAssigneeEmailsByActionTrackerIdAsync(int actionTrackerId)
    {
        // Only active assignment rows are considered. The inner join drops assignees whose user id
        // matches no user, and null e-mail addresses are filtered out before Distinct, so a user
        // assigned twice yields one address. There is no organisation filter, and the result is
        // empty when nothing matches.
        var assigneeEmails = await _databaseContext.ActionTrackersAssignees
            .Where(a => a.ActionTrackerId == actionTrackerId && a.Status == RecordStatus.Active)
            .Join(
                _databaseContext.Users,
                assignee => assignee.AssignedToUserId,
                user => user.Id,
                (_, user) => user.Email)
            .Where(email => email != null)
            .Select(email => email!)
            .Distinct()
            .ToListAsync()
            .ConfigureAwait(false);

        return assigneeEmails;
    }
}
