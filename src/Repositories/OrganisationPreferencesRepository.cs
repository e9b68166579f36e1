/*
 * Reads an organisation's page flags string from its preferences row through the injected database
 * context.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Repositories;

public class OrganisationPreferencesRepository : IOrganisationPreferencesRepository
{
    private readonly DatabaseContext _databaseContext;

    public OrganisationPreferencesRepository(DatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Returns null when no row exists for the organisation or its PageFlags column is null.
    /// </summary>
    public async Task<string?> GetPageFlagsAsync(int orgId)
    {
        var pageFlags = await _databaseContext.OrganisationPreferences
            .Where(p => p.OrgId == orgId)
            .Select(p => p.PageFlags)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return pageFlags;
    }
}
