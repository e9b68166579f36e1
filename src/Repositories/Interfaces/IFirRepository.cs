/*
 * Loads one FirDbo by organisation id and record id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IFirRepository
    {
        Task<FirDbo> GetByIdAsync(int orgId, int firId);
    }
}
