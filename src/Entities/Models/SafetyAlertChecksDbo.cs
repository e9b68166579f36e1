/*
 * Maps safety_alert_checks: a LONGTEXT checks payload for a safety alert within an organisation,
 * with a status and a navigation to its alert.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("safety_alert_checks")]
    public class SafetyAlertChecksDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("safety_alert_id", TypeName = "INT")]
        public int SafetyAlertId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("checks", TypeName = "LONGTEXT")]
        public string? Checks { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Declares SafetyAlertId as the key behind this navigation. SafetyAlertDbo.Checks points
        /// back the other way.
        /// </summary>
        [ForeignKey("SafetyAlertId")]
        public SafetyAlertDbo SafetyAlert { get; set; }
    }
}
