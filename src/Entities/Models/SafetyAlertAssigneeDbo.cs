/*
 * Maps safety_alerts_assignees, a link table pairing a safety alert id with the id of the user it
 * is assigned to, plus a status.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("safety_alerts_assignees")]
    public class SafetyAlertAssigneeDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("safety_alert_id", TypeName = "INT")]
        public int SafetyAlertId { get; set; }

        /// <summary>
        /// The column is assigned_to but the property is AssignedToUserId, and LINQ queries must
        /// use the property name.
        /// </summary>
        [Column("assigned_to", TypeName = "INT")]
        public int AssignedToUserId { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }
    }
}
