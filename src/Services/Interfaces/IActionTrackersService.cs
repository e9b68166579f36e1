/*
 * Mirrors IActionTrackersRepository at service level, with the same two signatures for tracker
 * lookup and assignee emails.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IActionTrackersService
    {
        Task<ActionTrackersDbo> GetByIdAsync(int orgId, int actionTrackerId);
        Task<List<string>> GetAssigneeEmailsByActionTrackerIdAsync(int actionTrackerId);
    }
}
