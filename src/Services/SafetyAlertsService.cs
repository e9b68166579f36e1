/*
 * Thin service over the safety alerts repository: each method forwards its arguments unchanged and
 * returns the repository's result, with no checks or caching added.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class SafetyAlertsService : ISafetyAlertsService
{
    private readonly ISafetyAlertsRepository _safetyAlertsRepository;

    public SafetyAlertsService(
        ISafetyAlertsRepository safetyAlertsRepository
    )
    {
        _safetyAlertsRepository = safetyAlertsRepository;
    }

    /// <summary>
    /// A null result passes straight through, so callers must handle no alert found for that org
    /// and alert ID.
    /// </summary>
    public async Task<SafetyAlertDbo?> GetByIdAsync(int orgId, int alertId)
    {
        return await _safetyAlertsRepository.GetByIdAsync(orgId, alertId).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes only the alert ID, with no org ID; entries may be null.
    /// </summary>
    public async Task<List<string?>> GetAssigneeEmailsByAlertIdAsync(int alertId)
    {
        return await _safetyAlertsRepository.GetAssigneeEmailsByAlertIdAsync(alertId).ConfigureAwait(false);
    }
}
