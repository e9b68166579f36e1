/*
 * Declares fetching one visitor record by organization and id, with a nullable result.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IVisitorManagementService
    {
        Task<VisitorManagementDbo?> GetByIdAsync(int orgId, int visitorManagementId);
    }
}
