using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class EsgModuleRepository : IEsgModuleRepository
{
    private readonly DatabaseContext _databaseContext;

    public EsgModuleRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Unlike the other lookups there is no organisation filter, so any active purchase with this
    /// id is returned.
    /// </summary>
    public async Task<EsgPurchaseDbo?> GetEsgPurchaseByIdAsync(int id)
    {
        var esg = await _databaseContext.EsgPurchases
             .Where(esg => esg.Id == id && esg.Status == RecordStatus.Active)
             .FirstOrDefaultAsync().ConfigureAwait(false);
        return esg;
    }
}
