using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Repositories.Interfaces;

/// <summary>
/// Loads an inspection record by organisation and inspection id.
/// </summary>
public interface IInspectionV2Repository
{
    Task<InspectionV2Dbo> GetByIdAsync(int orgId, int inspectionId);
}
