using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    /// <summary>
    /// Read-only access to organisation preferences.
    /// </summary>
    /// <remarks>
    /// Initializes a new instance of the <see cref="OrganisationPreferencesRepository"/> class.
    /// </remarks>
    /// <param name="databaseContext">The database context.</param>
    public class OrganisationPreferencesRepository : IOrganisationPreferencesRepository
    {
        private readonly DatabaseContext _databaseContext;

        public OrganisationPreferencesRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        /// <inheritdoc />
        public async Task<string?> GetPageFlagsAsync(int orgId)
        {
            // Returns the first matching row's flags. The result is null when the org has no row
            // or the column is null. The query has no ordering, so if several rows match, which
            // one wins is not fixed.
            var pageFlags = await _databaseContext.OrganisationPreferences
                .Where(p => p.OrgId == orgId)
                .Select(p => p.PageFlags)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            return pageFlags;
        }
    }
}
