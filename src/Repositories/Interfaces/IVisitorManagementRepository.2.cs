using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads a visitor management record by organisation and record id.
/// </summary>
public interface IVisitorManagementRepository
{
    Task<VisitorManagementDbo> GetByIdAsync(int orgId, int visitorManagementId);
}
