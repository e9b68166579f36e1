using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Per-user, per-module notification opt-out, mirroring the <c>user_module_notification_preferences</c>
    /// table.
    /// </summary>
    [Table("user_module_notification_preferences")]
    public class UserModuleNotificationPreferenceDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        [Column("org_id", TypeName = "INT")]
        public int OrgId { get; set; }

        [Column("acm_module_id", TypeName = "INT")]
        public int AcmModuleId { get; set; }

        /// <summary>
        /// False means the user opted out, but only while Status is also true.
        /// </summary>
        [Column("is_notification_allowed", TypeName = "TINYINT(1)")]
        public bool IsNotificationAllowed { get; set; }

        [Column("status", TypeName = "TINYINT(1)")]
        public bool Status { get; set; }
    }
}
