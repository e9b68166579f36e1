/*
 * Maps one row of the audits_v2 table, binding each property to a column and SQL type and linking
 * the creator, organisation, site and category rows through foreign-key navigations. Unlike
 * ActionTrackersDbo, SiteId, CategoryId, CreatedBy and ModifiedBy are non-nullable here, so every
 * audit row must refer to a site, a category and a creating user.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("audits_v2")]
    public class AuditV2Dbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        /// <summary>
        /// Declared as VARCHAR with no length, as is audit_state below, unlike the sized text
        /// columns of the other tables.
        /// </summary>
        [Column("uid", TypeName = "VARCHAR")]
        public string? Uid { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("site_id", TypeName = "INT")]
        public int SiteId { get; set; }

        [Column("category_id", TypeName = "INT")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Start and end dates may both be NULL, and nothing in this class checks that the end
        /// follows the start.
        /// </summary>
        [Column("start_date", TypeName = "DATETIME")]
        public DateTime? StartDate { get; set; }

        [Column("end_date", TypeName = "DATETIME")]
        public DateTime? EndDate { get; set; }

        [Column("audit_state", TypeName = "VARCHAR")]
        public string? AuditState { get; set; }

        /// <summary>
        /// An integer column kept alongside the text AuditState; the two are set independently.
        /// </summary>
        [Column("audit_state_type_id", TypeName = "INT")]
        public int AuditStateTypeId { get; set; }

        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }

        [Column("modified_on", TypeName = "DATETIME")]
        public DateTime ModifiedOn { get; set; }

        [Column("created_by", TypeName = "INT")]
        public int CreatedBy { get; set; }

        [Column("modified_by", TypeName = "INT")]
        public int ModifiedBy { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        // Navigation properties
        [ForeignKey("CreatedBy")]
        public virtual UserDbo? CreatedByUser { get; set; }

        [ForeignKey("OrganisationId")]
        public virtual OrganisationsDbo? Organisation { get; set; }

        [ForeignKey("SiteId")]
        public virtual IncidentLocationsDbo? Site { get; set; }

        [ForeignKey("CategoryId")]
        public virtual CategoryConfigurationsDbo? Category { get; set; }
    }
}
