/*
 * Delivery channels with explicit numeric values, where 2 is unused.
 */
namespace TELMEVO.Notification.Orchestrator.Entities.Enums;

public enum NotificationChannel
{
    Email = 0,
    Sms = 1,
    Whatsapp = 3,
    Push = 4
}
