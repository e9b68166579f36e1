/*
 * Reads a MocV2Dbo, its action checks as a single string and its department names, each keyed by
 * organisation and record id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces
{
    public interface IMocV2Repository
    {
        Task<MocV2Dbo> GetByIdAsync(int orgId, int mocId);
        Task<string> GetActionChecksAsync(int orgId, int mocId);
        Task<List<string>> GetDepartmentNamesAsync(int orgId, int mocId);
    }
}
