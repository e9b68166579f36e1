/*
 * Maps safety_alerts, the core alert record: who reported it (or nobody, for anonymous reports),
 * its site and category, its workflow state, timing and audit columns. Navigations reach the
 * reporter, organisation, site, category and the separate checks row, and each is filled only when
 * the query includes it.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("safety_alerts")]
    public class SafetyAlertDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }
        
        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }
        
        [Column("uid", TypeName = "VARCHAR(255)")]
        public string Uid { get; set; }

        /// <summary>
        /// SiteId and CategoryId are nullable, so an alert may lack a site or category. The
        /// matching navigations are then null even when included.
        /// </summary>
        [Column("site_id", TypeName = "INT")]
        public int? SiteId { get; set; }

        [Column("category_id", TypeName = "INT")]
        public int? CategoryId { get; set; }

        [Column("description", TypeName = "TEXT")]
        public string Description { get; set; }
        
        /// <summary>
        /// Free-form state text, separate from Status, which holds the record's RecordStatus.
        /// </summary>
        [Column("alert_state", TypeName = "VARCHAR(500)")]
        public string? AlertState { get; set; }
        
        [Column("reported_by", TypeName = "INT")]
        public int? ReportedBy { get; set; } // For anonymous reports, this will be NULL
        
        [Column("is_anonymous", TypeName = "TINYINT(1)")]
        public bool IsAnonymous { get; set; } = false; // Default is false for non-anonymous reports

        [Column("alert_timestamp", TypeName = "DATETIME")]
        public DateTime? AlertTimestamp { get; set; }

        [Column("due_date", TypeName = "DATETIME")]
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// CreatedOn and ModifiedOn are non-nullable, so an unset value is default(DateTime) rather
        /// than null.
        /// </summary>
        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }
        
        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime ModifiedOn { get; set; }
        
        [Column("created_by", TypeName = "INT")]
        public int? CreatedBy { get; set; }
        
        [Column("modified_by", TypeName = "INT")]
        public int? ModifiedBy { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }
        
        [ForeignKey("ReportedBy")]
        public UserDbo ReportedByUser { get; set; }

        [ForeignKey("OrganisationId")]
        public OrganisationsDbo Organisation { get; set; }

        [ForeignKey("SiteId")]
        public IncidentLocationsDbo Site { get; set; }

        [ForeignKey("CategoryId")]
        public CategoryConfigurationsDbo Category { get; set; }

        /// <summary>
        /// Not the same as SafetyAlertChecksDbo.Checks, which is the text column. This is the
        /// checks row whose SafetyAlertId equals this alert's Id.
        /// </summary>
        public SafetyAlertChecksDbo Checks { get; set; }
    }
}
