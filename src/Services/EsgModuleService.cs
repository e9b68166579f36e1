/*
 * Passes ESG purchase lookups straight through to the repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class EsgModuleService : IEsgModuleService
{
    private readonly IEsgModuleRepository _esgModuleRepository;

    public EsgModuleService(IEsgModuleRepository esgModuleRepository)
    {
        _esgModuleRepository = esgModuleRepository;
    }

    /// <summary>
    /// Unlike most lookups here, this one is keyed by the purchase ID alone, without an
    /// organization ID. It returns null when nothing matches.
    /// </summary>
    public async Task<EsgPurchaseDbo?> GetEsgPurchaseByIdAsync(int id)
    {
        return await _esgModuleRepository.GetEsgPurchaseByIdAsync(id).ConfigureAwait(false);
    }
}
