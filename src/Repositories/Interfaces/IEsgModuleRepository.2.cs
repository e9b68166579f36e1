using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads an ESG purchase by id alone, with no organisation id.
/// </summary>
public interface IEsgModuleRepository
{
    Task<EsgPurchaseDbo> GetEsgPurchaseByIdAsync(int id);
}
