using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over visitor management lookups by organisation and record id.
/// </summary>
public interface IVisitorManagementService
{
    Task<VisitorManagementDbo> GetByIdAsync(int orgId, int visitorManagementId);
}
