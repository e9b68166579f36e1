/*
 * Loads one ESG purchase by id alone, with no organisation id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IEsgModuleRepository
    {
        Task<EsgPurchaseDbo> GetEsgPurchaseByIdAsync(int id);
    }
}
