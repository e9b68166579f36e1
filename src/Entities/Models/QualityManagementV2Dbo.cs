/*
 * Maps quality_management_v2 records. Each record is tied by non-nullable foreign keys to an
 * organisation, a site, a category and the creating user, and carries a free-text state string
 * next to the shared status flag.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("quality_management_v2")]
    public class QualityManagementV2Dbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("uid", TypeName = "VARCHAR")]
        public string? Uid { get; set; }

        [Column("quality_management_state", TypeName = "VARCHAR")]
        public string? QualityManagementState { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [ForeignKey("OrganisationId")]
        public OrganisationsDbo Organisation { get; set; }

        /// <summary>
        /// SiteId, CategoryId and CreatedBy are non-nullable ints, so EF Core treats these
        /// relationships as required. This differs from the nullable SiteId and CategoryId on the
        /// safety alert and kaizen records.
        /// </summary>
        [Column("site_id", TypeName = "INT")]
        public int SiteId { get; set; }

        [ForeignKey("SiteId")]
        public IncidentLocationsDbo Site { get; set; }

        [Column("category_id", TypeName = "INT")]
        public int CategoryId { get; set; }

        [ForeignKey("CategoryId")]
        public CategoryConfigurationsDbo Category { get; set; }

        [Column("created_by", TypeName = "INT")]
        public int CreatedBy { get; set; }
        
        /// <summary>
        /// None of the navigations is virtual, so each stays null unless the query includes it.
        /// </summary>
        [ForeignKey("CreatedBy")]
        public UserDbo CreatedByUser { get; set; }
        
        [Column("created_on", TypeName = "DATETIME")]
        public DateTime CreatedOn { get; set; }
    }
}
