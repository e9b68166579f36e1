/*
 * Describes one action on a change-management record: who acted, its trigger, an optional comment
 * and an optional time.
 */
namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class MocV2Action
{
    public string UserName { get; init; }
    public string Trigger { get; init; }
    public string? Comments { get; init; }
    public DateTime? ActedOn { get; init; }
}
