using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over ESG purchase lookups, which take no organisation id.
/// </summary>
public interface IEsgModuleService
{
    Task<EsgPurchaseDbo> GetEsgPurchaseByIdAsync(int id);
}
