/*
 * Maps one row of the work_permit_checks_v2 table, which holds a checks payload for a V2 work
 * permit within an organisation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("work_permit_checks_v2")]
    public class WorkPermitV2ChecksDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("work_permit_id", TypeName = "INT")]
        public int WorkPermitId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        /// <summary>
        /// Stored as LONGTEXT and nullable, so a row can exist with no checks recorded.
        /// </summary>
        [Column("checks", TypeName = "LONGTEXT")]
        public string? Checks { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Ties the WorkPermit navigation to the WorkPermitId column above.
        /// </summary>
        [ForeignKey("WorkPermitId")]
        public WorkPermitV2Dbo? WorkPermit { get; set; }
    }
}
