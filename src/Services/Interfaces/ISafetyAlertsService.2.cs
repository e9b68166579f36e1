using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over safety alert lookups and assignee email queries.
/// </summary>
public interface ISafetyAlertsService
{
    Task<SafetyAlertDbo> GetByIdAsync(int orgId, int alertId);

    Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int alertId);
}
