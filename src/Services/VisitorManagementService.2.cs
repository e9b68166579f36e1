using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

/// <summary>
/// Forwards visitor record reads unchanged; null means no record matched both ids.
/// </summary>
public class VisitorManagementService : IVisitorManagementService
{
    private readonly IVisitorManagementRepository _visitorManagementRepository;

    public VisitorManagementService(
        IVisitorManagementRepository visitorManagementRepository
    )
    {
        _visitorManagementRepository = visitorManagementRepository;
    }

    /// <summary>
    /// Both ids must match the same record, so an id under another organisation returns null.
    /// </summary>
    public async Task<VisitorManagementDbo?> GetByIdAsync(int orgId, int visitorManagementId)
    {
        var result = await _visitorManagementRepository.GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);
        return result;
    }
}
