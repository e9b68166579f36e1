/*
 * Two-state row flag, stored as 0 for Inactive and 1 for Active.
 */
namespace TELMEVO.Notification.Orchestrator.Entities.Enums
{
    public enum RecordStatus
    {
        Inactive = 0,
        Active = 1
    }
}
