/*
 * Reads an action tracker by organisation and id, and reads a list of assignee email strings by
 * tracker id alone.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IActionTrackersRepository
    {
        Task<ActionTrackersDbo> GetByIdAsync(int orgId, int actionTrackerId);
        Task<List<string>> GetAssigneeEmailsByActionTrackerIdAsync(int actionTrackerId);
    }
}
