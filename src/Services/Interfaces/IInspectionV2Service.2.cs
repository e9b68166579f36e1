using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// Service layer over inspection lookups by organisation and inspection id.
/// </summary>
public interface IInspectionV2Service
{
    Task<InspectionV2Dbo> GetByIdAsync(int orgId, int inspectionId);
}
