/*
 * Has the same signature as IFirRepository: one FirDbo by organisation and id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IFirService
    {
        Task<FirDbo> GetByIdAsync(int orgId, int firId);
    }
}
