/*
 * Fetches a single purchase record by id and returns null when it does not exist or its status is
 * not Active.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class EsgModuleRepository : IEsgModuleRepository
{
    private readonly DatabaseContext _databaseContext;

    public EsgModuleRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Unlike the other lookups, this one takes no organisation id, so only the id and status
    /// restrict the result. It has no Include, so only the purchase row itself is queried.
    /// </summary>
    public async Task<EsgPurchaseDbo?> GetEsgPurchaseByIdAsync(int id)
    {
        var esgPurchase = await _databaseContext.EsgPurchases
            .Where(esg => esg.Id == id && esg.Status == RecordStatus.Active)
            .FirstOrDefaultAsync().ConfigureAwait(false);
        return esgPurchase;
    }
}
