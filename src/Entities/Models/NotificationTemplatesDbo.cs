/*
 * Maps the notification_templates table to an Entity Framework Core entity. Each row is one
 * message template, picked out by the event it serves, the channel it goes out on, an optional
 * owning organisation and a version number. The template's content is either held inline (subject,
 * body, HTML preview) or pointed to elsewhere (a local file path or a provider-side template id).
 * Variables names the placeholders to fill.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("notification_templates")]
    [Index(nameof(EventType))]
    [Index(nameof(OrganisationId))]
    [Index(nameof(Channel))]
    [Index(nameof(Version))]
    public class NotificationTemplatesDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        // Null or 0 = Platform-level template | If set, this template applies only to the specified Org.
        public int? OrganisationId { get; set; }

        [Column("entity_type", TypeName = "VARCHAR(500)")]
        // Helps categorize templates | If EntityType = "Common" - Default template applicable to all events.
        public string? EntityType { get; set; }

        [Column("event_type", TypeName = "VARCHAR(500)")]
        // Indicates the event that triggers the notification.
        public string EventType { get; set; } = null!;

        [Column("description", TypeName = "VARCHAR(1000)")]
        public string? Description { get; set; } = null!;

        /// <summary>
        /// The property is an enum but the column is VARCHAR, so how values are written depends on
        /// the model's enum conversion. Renaming or renumbering enum members can leave stored rows
        /// unmatched.
        /// </summary>
        [Column("channel", TypeName = "VARCHAR(500)")]
        // Email, SMS, WhatsApp
        public NotificationChannel Channel { get; set; }

        [Column("provider", TypeName = "VARCHAR(500)")]
        public string? Provider { get; set; }

        [Column("local_file_path", TypeName = "VARCHAR(1000)")]
        public string? LocalFilePath { get; set; }

        [Column("provider_template_sid", TypeName = "VARCHAR(1000)")]
        public string? ProviderTemplateSid { get; set; }

        [Column("subject", TypeName = "TEXT")]
        public string? Subject { get; set; } // For email only.

        [Column("body", TypeName = "TEXT")]
        public string? Body { get; set; } // Rendered message content with variables.

        [Column("variables", TypeName = "TEXT")]
        [Comment("List of comma (,) or semicolon (;) separated variables to be replaced in template")]
        public string? Variables { get; set; }

        [Column("html_preview", TypeName = "TEXT")]
        public string? HtmlPreview { get; set; }

        /// <summary>
        /// Nothing on this class sets or increments this value, so any ordering by version is up to
        /// the caller.
        /// </summary>
        [Column("version", TypeName = "INT")]
        public int Version { get; set; } // Version control for template.

        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }

        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime ModifiedOn { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; } // 1 = Active, 0 = Deleted
    }
}
