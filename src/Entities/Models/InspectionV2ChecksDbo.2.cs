using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// There is one row of checks per V2 inspection. Checks holds the raw text as stored, and
    /// Status is mapped from a TINYINT onto RecordStatus.
    /// </summary>
    [Table("inspection_checks_v2")]
    public class InspectionV2ChecksDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("inspection_id", TypeName = "INT")]
        public int InspectionId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("checks", TypeName = "LONGTEXT")]
        public string? Checks { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        [ForeignKey("InspectionId")]
        public InspectionV2Dbo? Inspection { get; set; }
    }
}
