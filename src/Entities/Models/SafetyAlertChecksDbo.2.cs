using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// There is one row of checks per safety alert, and Status is mapped from a TINYINT onto
    /// RecordStatus.
    /// </summary>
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

        [ForeignKey("SafetyAlertId")]
        public SafetyAlertDbo? SafetyAlert { get; set; }
    }
}
