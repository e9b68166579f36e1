/*
 * Has the same single lookup as IEsgModuleRepository: one ESG purchase by id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IEsgModuleService
    {
        Task<EsgPurchaseDbo> GetEsgPurchaseByIdAsync(int id);
    }
}
