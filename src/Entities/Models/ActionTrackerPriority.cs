/*
 * Action tracker priority levels numbered 1 to 3; zero names none.
 */
namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    public enum ActionTrackerPriority
    {
        Low = 1,
        Medium = 2,
        High = 3
    }
}
