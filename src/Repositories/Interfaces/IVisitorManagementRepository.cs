/*
 * Loads one visitor management record by organisation id and record id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IVisitorManagementRepository
    {
        Task<VisitorManagementDbo> GetByIdAsync(int orgId, int visitorManagementId);
    }
}
