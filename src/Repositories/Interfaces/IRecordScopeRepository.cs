/*
 * Answers which scope ids a module record belongs to, for only the scope types asked. It returns
 * NotificationContextScopeDto entries, each pairing a RecipientScopeType with a list of ids, the
 * same shape NotificationContextDto.Scopes holds. The record is identified by organisation, module
 * and record id.
 */
using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IRecordScopeRepository
    {
        /// <summary>
        /// Loads ids of the requested scope axes (Site/Department/Section/Area/Company) that
        /// the supplied business module record is associated with. Each family has its own
        /// junction table and its own column conventions (Status vs Record_status vs record_status,
        /// string vs int scope ids), so encapsulating the lookup here keeps the resolver
        /// strategy-driven and free of per-family SQL.
        /// </summary>
        Task<List<NotificationContextScopeDto>> GetAssociatedScopesAsync(int orgId, int moduleId, int recordId,
            IReadOnlyCollection<RecipientScopeType> scopeTypes);
    }
}
