/*
 * Maps safety_kaizen_v2 records. Each is an organisation-scoped entry with a uid, an optional site
 * and category, a free-text state plus an optional state type id, audit columns and a status.
 * Navigations reach the creating user, organisation, site and category, and each is loaded only
 * when the query includes it.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("safety_kaizen_v2")]
    public class SafetyKaizenV2Dbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }
        
        [Column("uid", TypeName = "VARCHAR(100)")]
        public string Uid { get; set; }

        [Column("site_id", TypeName = "INT")]
        public int? SiteId { get; set; }

        [Column("category_id", TypeName = "INT")]
        public int? CategoryId { get; set; }

        [Column("state", TypeName = "VARCHAR(500)")]
        public string? State { get; set; }

        /// <summary>
        /// Held as a bare id with no navigation, so resolving it needs a separate lookup.
        /// </summary>
        [Column("state_type_id", TypeName = "INT")]
        public int? StateTypeId { get; set; }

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
                
        /// <summary>
        /// InitiatedByUser is keyed on CreatedBy, which is nullable, so a row with no creator has
        /// no initiating user.
        /// </summary>
        [ForeignKey("CreatedBy")]
        public UserDbo InitiatedByUser { get; set; }

        [ForeignKey("OrganisationId")]
        public OrganisationsDbo Organisation { get; set; }

        [ForeignKey("SiteId")]
        public IncidentLocationsDbo Site { get; set; }

        [ForeignKey("CategoryId")]
        public CategoryConfigurationsDbo Category { get; set; }
    }
}
