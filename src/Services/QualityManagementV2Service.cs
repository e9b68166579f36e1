/*
 * Passes quality management lookups, keyed by organization and record ID, straight through to the
 * repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class QualityManagementV2Service : IQualityManagementV2Service
{
    private readonly IQualityManagementV2Repository _qualityManagementV2Repository;

    public QualityManagementV2Service(IQualityManagementV2Repository qualityManagementV2Repository)
    {
        _qualityManagementV2Repository = qualityManagementV2Repository;
    }

    /// <summary>
    /// Returns null when the repository finds no matching record.
    /// </summary>
    public async Task<QualityManagementV2Dbo?> GetByIdAsync(int orgId, int qualityManagementId)
    {
        return await _qualityManagementV2Repository.GetByIdAsync(orgId, qualityManagementId).ConfigureAwait(false);
    }
}
