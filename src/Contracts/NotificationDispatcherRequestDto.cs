/*
 * Describes one outgoing message on one channel: its template and event, channel and version,
 * subject, To and Cc addresses, template variables, an optional attachment and push settings.
 * IPushDispatchBuilder.BuildAsync returns a list of these, and
 * INotificationDispatchPublisher.DispatchAsync takes one.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Contracts
{
    public class NotificationDispatcherRequestDto
    {
        /// <summary>
        /// Optional. Set by the routing layer (from <c>notification_templates.id</c>) so
        /// downstream consumers — email, SMS, push — that need the template with its
        /// attachments can resolve it without re-running event-type dispatch.
        /// </summary>
        public int? TemplateId { get; set; }

        /// <summary>
        /// Event type carried alongside <see cref="TemplateId"/> so consumers can route
        /// log lines and any per-event side effects (e.g. hazard screenshot uploads
        /// keyed off the context map) without needing the original request body.
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        /// Nullable, so an unset channel stays null instead of falling back to Email, whose value
        /// is 0.
        /// </summary>
        public NotificationChannel? Channel { get; set; }
        public int? Version { get; set; }
        public string Subject { get; set; }
        public NotificationRecipientDto Recipients { get; set; }

        public Dictionary<string, string> Variables { get; set; }
        public string AttachmentUrl { get; set; }
        public string AttachmentFilename { get; set; }

        public PushContextDto Push { get; set; }
    }

    /// <summary>
    /// As a record it compares the list references, so two instances whose lists have equal
    /// contents but are different list objects are not equal.
    /// </summary>
    public record NotificationRecipientDto
    {
        public List<string> ToRecipients { get; set; } = new List<string>();
        public List<string> CcRecipients { get; set; } = new List<string>();
    }
}
