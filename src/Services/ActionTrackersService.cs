/*
 * Passes action tracker lookups straight through to the repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class ActionTrackersService : IActionTrackersService
{
    private readonly IActionTrackersRepository _actionTrackersRepository;

    public ActionTrackersService(IActionTrackersRepository actionTrackersRepository)
    {
        _actionTrackersRepository = actionTrackersRepository;
    }

    /// <summary>
    /// Returns null when the repository finds no record for the organization and ID.
    /// </summary>
    public async Task<ActionTrackersDbo?> GetByIdAsync(int orgId, int actionTrackerId)
    {
        return await _actionTrackersRepository.GetByIdAsync(orgId, actionTrackerId).ConfigureAwait(false);
    }

    /// <summary>
    /// No organization ID is involved, and the email list is returned exactly as the repository
    /// builds it.
    /// </summary>
    public async Task<List<string>> GetAssigneeEmailsByActionTrackerIdAsync(int actionTrackerId)
    {
        return await _actionTrackersRepository.GetAssigneeEmailsByActionTrackerIdAsync(actionTrackerId).ConfigureAwait(false);
    }
}
