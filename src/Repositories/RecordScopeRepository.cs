/*
 * Finds the active records linked from one source record in the modules named Departments,
 * Sections, Areas or Companies, and returns their ids grouped by recipient scope type. One static
 * name-to-scope table drives the module-name filter, the grouping and IsAssociationScope. Queries
 * run without change tracking, so results are read-only.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Data;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace TELMEVO.Notification.Orchestrator.Repositories
{
    public class RecordScopeRepository : IRecordScopeRepository
    {
        private readonly DatabaseContext _databaseContext;

        // ModuleName → Scope mapping for the join against AcmModules
        private static readonly Dictionary<string, RecipientScopeType> ScopeModuleNames = new()
        {
            ["Departments"] = RecipientScopeType.Department,
            ["Sections"] = RecipientScopeType.Section,
            ["Areas"] = RecipientScopeType.Area,
            ["Companies"] = RecipientScopeType.Company,
        };

        public RecordScopeRepository(DatabaseContext databaseContext)
        {
            _databaseContext = databaseContext;
        }

        /// <summary>
        /// True only for the four scope types in the table; any other type is not resolved through
        /// record associations.
        /// </summary>
        public static bool IsAssociationScope(RecipientScopeType scopeType)
            => ScopeModuleNames.ContainsValue(scopeType);

        public async Task<List<NotificationContextScopeDto>> GetAssociatedScopesAsync(int orgId, int moduleId, int recordId, IReadOnlyCollection<RecipientScopeType> scopeTypes)
        {
            // Reverse lookup from scope types to module names, e.g. {Area, Company} gives
            // ["Areas", "Companies"]; requested types absent from the table are dropped.
            var moduleNames = ScopeModuleNames
                .Where(entry => scopeTypes.Contains(entry.Value))
                .Select(entry => entry.Key)
                .ToList();

            // Skips the database round trip when nothing requested maps to a module.
            if (moduleNames.Count == 0)
                return new List<NotificationContextScopeDto>();

            // Only active associations of this organisation count; Distinct collapses repeated
            // links to the same target record.
            var rows = await _databaseContext.ModuleRecordAssociations
                .AsNoTracking()
                .Join(_databaseContext.AcmModules.AsNoTracking(),
                    association => association.TargetModuleId,
                    module => module.Id,
                    (association, module) => new { association, module })
                .Where(h => h.association.OrganisationId == orgId
                    && h.association.SourceModuleId == moduleId
                    && h.association.SourceRecordId == recordId
                    && h.association.Status == RecordStatus.Active
                    && moduleNames.Contains(h.module.Name))
                .Select(h => new { h.module.Name, h.association.TargetRecordId })
                .Distinct()
                .ToListAsync()
                .ConfigureAwait(false);

            // The indexer cannot miss, since every name passed the filter. Rows (Areas,7),
            // (Areas,9), (Companies,3) give Area [7,9] and Company [3]; a requested type with no
            // rows gets no entry at all.
            return rows
                .GroupBy(row => ScopeModuleNames[row.Name])
                .Select(group => new NotificationContextScopeDto
                {
                    Type = group.Key,
                    Ids = group.Select(row => row.TargetRecordId).ToList()
                })
                .ToList();
        }
    }
}
