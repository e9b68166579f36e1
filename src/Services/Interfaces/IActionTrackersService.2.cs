using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over the action tracker repository.
/// </summary>
public interface IActionTrackersService
{
    Task<ActionTrackersDbo> GetByIdAsync(int orgId, int actionTrackerId);

    /// <summary>
    /// The parameter is an action tracker id, despite the method name.
    /// </summary>
    Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int actionTrackerId);
}
