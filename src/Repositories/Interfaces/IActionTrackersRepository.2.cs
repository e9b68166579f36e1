using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Reads action tracker records and the email addresses of their assignees.
/// </summary>
public interface IActionTrackersRepository
{
    Task<ActionTrackersDbo> GetByIdAsync(int orgId, int actionTrackerId);

    /// <summary>
    /// The parameter is an action tracker id, despite the method name.
    /// </summary>
    Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int actionTrackerId);
}
