/*
 * Passes FirDbo lookups, keyed by organization and ID, straight through to the repository.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services;

public class FirService : IFirService
{
    private readonly IFirRepository _firRepository;

    public FirService(IFirRepository firRepository)
    {
        _firRepository = firRepository;
    }

    /// <summary>
    /// Returns null when nothing matches.
    /// </summary>
    public async Task<FirDbo?> GetByIdAsync(int orgId, int firId)
    {
        return await _firRepository.GetByIdAsync(orgId, firId).ConfigureAwait(false);
    }
}
