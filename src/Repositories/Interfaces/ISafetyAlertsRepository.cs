/*
 * Reads a safety alert by organisation and alert id, and reads assignee email strings by alert id
 * only.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface ISafetyAlertsRepository
    {
        Task<SafetyAlertDbo> GetByIdAsync(int orgId, int alertId);

        Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int alertId);
    }
}
