/*
 * Passes investigation lookups, keyed by organization and investigation ID, straight through to
 * the repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class InvestigationService : IInvestigationService
{
    private readonly IInvestigationRepository _investigationRepository;

    public InvestigationService(IInvestigationRepository investigationRepository)
    {
        _investigationRepository = investigationRepository;
    }

    /// <summary>
    /// Returns null when the repository finds no matching investigation.
    /// </summary>
    public async Task<InvestigationDbo?> GetByIdAsync(int orgId, int investigationId)
    {
        return await _investigationRepository.GetByIdAsync(orgId, investigationId).ConfigureAwait(false);
    }
}
