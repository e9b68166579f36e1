/*
 * Enums for record status and delivery channel, with the channel's integer values set explicitly.
 */
namespace TELMEVO.Notification.Orchestrator.Entities.Enums
{
    public enum RecordStatus
    {
        Inactive,
        Active
    }

    public enum NotificationChannel
    {
        Email = 0,
        Sms = 1,
        Whatsapp = 3,
        Push = 4
    }
}
