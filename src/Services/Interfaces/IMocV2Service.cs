/*
 * Has the same three members as IMocV2Repository: the record, its action checks string and its
 * department names, by organisation and record id.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IMocV2Service
    {
        Task<MocV2Dbo> GetByIdAsync(int orgId, int mocId);
        Task<string> GetActionChecksAsync(int orgId, int mocId);
        Task<List<string>> GetDepartmentNamesAsync(int orgId, int mocId);
    }
}
