/*
 * Loads one active safety improvement record by id within an organisation, with its initiating
 * user, site, category and organisation (including its time zone) fetched in the same query for
 * building notices.
 */
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    public class SafetyKaizenV2Repository : ISafetyKaizenV2Repository
    {
        private readonly DatabaseContext _databaseContext;

        public SafetyKaizenV2Repository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        public async Task<SafetyKaizenV2Dbo> GetByIdAsync(int orgId, int safetyKaizenV2Id)
        {
            // Yields null when the id is unknown, inactive or belongs to another organisation, so
            // callers must check before using the navigation properties.
            var kaizen = await _databaseContext.SafetyKaizensV2
                    .Where(k => k.Id == safetyKaizenV2Id && k.OrganisationId == orgId && k.Status == RecordStatus.Active)
                    .Include(k => k.InitiatedByUser)
                    .Include(k => k.Organisation)
                        .ThenInclude(o => o.Timezone)
                    .Include(k => k.Site)
                    .Include(k => k.Category)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);

            return kaizen;
        }
    }
}
