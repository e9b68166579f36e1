namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// The values start at 1, so a stored 0 matches no named priority.
/// </summary>
public enum ActionTrackerPriority
{
    Low = 1,
    Medium = 2,
    High = 3,
}
