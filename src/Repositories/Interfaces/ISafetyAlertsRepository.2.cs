using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Reads safety alerts and the email addresses of the people assigned to them.
/// </summary>
public interface ISafetyAlertsRepository
{
    Task<SafetyAlertDbo> GetByIdAsync(int orgId, int alertId);

    Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int alertId);
}
