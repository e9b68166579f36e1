/*
 * Loads a single active visitor-management record for an organisation. The organisation and its
 * timezone, the site and three linked users are all eagerly loaded in the same query, so callers
 * can read them without further database trips.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    public class VisitorManagementRepository : IVisitorManagementRepository
    {
        private readonly DatabaseContext _databaseContext;

        public VisitorManagementRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        /// <summary>
        /// Returns null when no row matches all three filters. A valid id under a different
        /// organisation, or a record whose status is not Active, also yields null rather than an
        /// error.
        /// </summary>
        public async Task<VisitorManagementDbo?> GetByIdAsync(int orgId, int visitorManagementId)
        {
            var visitor = await _databaseContext.VisitorManagements
                .Where(v => v.Id == visitorManagementId && v.OrganisationId == orgId && v.Status == RecordStatus.Active)
                .Include(v => v.Organisation)
                    .ThenInclude(o => o.Timezone)
                .Include(v => v.Site)
                .Include(v => v.VisitorUser)
                .Include(v => v.CreatedByUser)
                .Include(v => v.PersonToVisitUser)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            return visitor;
        }
    }
}
