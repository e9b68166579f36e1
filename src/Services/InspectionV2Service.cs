/*
 * Passes inspection lookups, keyed by organization and inspection ID, straight through to the
 * repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class InspectionV2Service : IInspectionV2Service
{
    private readonly IInspectionV2Repository _inspectionV2Repository;

    public InspectionV2Service(IInspectionV2Repository inspectionV2Repository)
    {
        _inspectionV2Repository = inspectionV2Repository;
    }

    /// <summary>
    /// Returns null when the repository finds no matching inspection.
    /// </summary>
    public async Task<InspectionV2Dbo?> GetByIdAsync(int orgId, int inspectionId)
    {
        return await _inspectionV2Repository.GetByIdAsync(orgId, inspectionId).ConfigureAwait(false);
    }
}
