/*
 * Maps user_module_notification_preferences, which record for each user, organisation and module
 * id whether notifications are allowed, along with a status flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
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

        [Column("is_notification_allowed", TypeName = "TINYINT(1)")]
        public bool IsNotificationAllowed { get; set; }

        /// <summary>
        /// Status here is a plain bool, not the RecordStatus enum most other entities use, so
        /// checks compare it against true rather than an enum member.
        /// </summary>
        [Column("status", TypeName = "TINYINT(1)")]
        public bool Status { get; set; }
	}
}
