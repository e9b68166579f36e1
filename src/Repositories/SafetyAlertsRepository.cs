/*
 * Reads safety alerts and their assignees' e-mail addresses through the injected DatabaseContext.
 * One query loads a single active alert scoped to an organisation, together with its reporter,
 * organisation, site, category and checks row. Another turns active assignee rows into distinct,
 * non-null user e-mail addresses. Neither throws when nothing matches; they return null or an
 * empty list instead.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class SafetyAlertsRepository : ISafetyAlertsRepository
{
    private readonly DatabaseContext _databaseContext;

    public SafetyAlertsRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Returns null when the id is unknown, belongs to another organisation, or is not Active. The
    /// reporter navigation stays null for anonymous alerts, whose ReportedBy is null.
    /// </summary>
    public async Task<SafetyAlertDbo?> GetByIdAsync(int orgId, int alertId)
    {
        var alert = await _databaseContext.SafetyAlerts
            .Where(a => a.Id == alertId && a.OrganisationId == orgId && a.Status == RecordStatus.Active)
            .Include(a => a.ReportedByUser)
            .Include(a => a.Organisation)
            .Include(a => a.Site)
            .Include(a => a.Category)
            .Include(a => a.Checks)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return alert;
    }

    /// <summary>Resolves every assignee of a safety alert to the email address their notification should be sent to.</summary>
    public async Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int alertId)
    {
        // Only active assignment rows are considered. The inner join drops assignees whose user id
        // matches no user, and null e-mail addresses are filtered out before Distinct, so a user
        // assigned twice yields one address. There is no organisation filter, and the result is
        // empty when nothing matches.
        var assigneeEmails = await _databaseContext.SafetyAlertAssignees
            .Where(a => a.SafetyAlertId == alertId && a.Status == RecordStatus.Active)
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
