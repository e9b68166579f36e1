using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Links an action tracker to one assigned user; each row has its own status.
    /// </summary>
    [Table("action_trackers_assignees")]
    public class ActionTrackersAssigneeDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("action_tracker_id", TypeName = "INT")]
        public int ActionTrackerId { get; set; }

        /// <summary>
        /// Holds a user id even though the column is named assigned_to.
        /// </summary>
        [Column("assigned_to", TypeName = "INT")]
        public int AssignedToUserId { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }
    }
}
