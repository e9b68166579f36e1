/*
 * Maps visitor_management_checks: a LONGTEXT checks payload attached to a visitor management
 * record, with a status.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("visitor_management_checks")]
    public class VisitorManagementChecksDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("visitor_management_id", TypeName = "INT")]
        public int VisitorManagementId { get; set; }

        [Column("checks", TypeName = "LONGTEXT")]
        public string? Checks { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        /// <summary>
        /// VisitorManagementId is the key behind this navigation. Because the property isn't
        /// virtual, it stays null unless the query includes it.
        /// </summary>
        [ForeignKey("VisitorManagementId")]
        public VisitorManagementDbo VisitorManagement { get; set; }
    }
}
