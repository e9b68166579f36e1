using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

/// <summary>
/// Reads one active record for an organisation, loading the initiating user, site, category and
/// organisation timezone.
/// </summary>
public class SafetyKaizenV2Repository(DatabaseContext databaseContext) : ISafetyKaizenV2Repository
{
    private readonly DatabaseContext _databaseContext = databaseContext;

    public async Task<SafetyKaizenV2Dbo?> GetByIdAsync(int orgId, int safetyKaizenV2Id)
    {
        // The creator comes through InitiatedByUser here rather than CreatedByUser. Returns null
        // when the record is missing, inactive or outside the organisation.
        var safetyKaizenV2 = await _databaseContext.SafetyKaizensV2.Where(k =>
                                                                              k.Id == safetyKaizenV2Id &&
                                                                              k.OrganisationId == orgId &&
                                                                              k.Status == RecordStatus.Active)
                                                   .Include(k => k.InitiatedByUser)
                                                   .Include(k => k.Organisation)
                                                   .ThenInclude(o => o.Timezone)
                                                   .Include(k => k.Site)
                                                   .Include(k => k.Category)
                                                   .FirstOrDefaultAsync()
                                                   .ConfigureAwait(false);

        return safetyKaizenV2;
    }
}
