/*
 * Maps user_push_notification_history, one row per push message recorded for a user. Each row
 * holds a title, the message, the module and optional record it refers to, a type string, a read
 * flag and audit columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_push_notification_history")]
    public class UserPushNotificationHistoryDbo
    {
        /// <summary>
        /// BIGINT mapped to long, unlike the INT keys elsewhere.
        /// </summary>
        [Key]
        [Column("id", TypeName = "BIGINT")]
        public long Id { get; set; }

        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        [Column("title", TypeName = "VARCHAR(255)")]
        public string? Title { get; set; }

        /// <summary>
        /// The title and message columns each hold at most 255 characters.
        /// </summary>
        [Column("message", TypeName = "VARCHAR(255)")]
        public string? Message { get; set; }

        [Column("module_id", TypeName = "INT")]
        public int ModuleId { get; set; }
        
        [Column("reference_id", TypeName = "INT")]
        public int? ReferenceId { get; set; }
        
        [Column("notification_type", TypeName = "VARCHAR(255)")]
        public string? NotificationType { get; set; }

        [Column("is_read", TypeName = "TINYINT(1)")]
        public bool IsRead { get; set; }

        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }

        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime? ModifiedOn { get; set; }

        [Column("created_by", TypeName = "INT")]
        public int CreatedBy { get; set; }

        [Column("modified_by", TypeName = "INT")]
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// A plain byte, not RecordStatus. New instances start at 1, while rows read from the
        /// database take the stored value.
        /// </summary>
        [Column("status", TypeName = "TINYINT")]
        public byte Status {  get; set; } = 1;
    }
}
