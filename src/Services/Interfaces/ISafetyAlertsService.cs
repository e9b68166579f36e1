/*
 * Has the same two members as ISafetyAlertsRepository: an alert by organisation and id, and
 * assignee emails by alert id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface ISafetyAlertsService
    {
        Task<SafetyAlertDbo> GetByIdAsync(int orgId, int alertId);
        Task<List<string>> GetAssigneeEmailsByAlertIdAsync(int alertId);
    }
}
