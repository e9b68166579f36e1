/*
 * Maps an inspection row with its state text and state type, and links to the creating user,
 * organisation, site, category and checks row. SiteId, CategoryId and CreatedBy are nullable,
 * while their navigations are declared non-nullable with null!. These navigations stay null at
 * runtime when the id is null or the query does not load them, so check them before use.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("inspections_v2")]
public class InspectionV2Dbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("uid", TypeName = "VARCHAR(255)")]
    public string Uid { get; set; } = null!;

    [Column("site_id", TypeName = "INT")]
    public int? SiteId { get; set; }

    [Column("category_id", TypeName = "INT")]
    public int? CategoryId { get; set; }

    [Column("inspection_state", TypeName = "VARCHAR(500)")]
    public string InspectionState { get; set; } = null!;

    [Column("inspection_state_type_id", TypeName = "INT")]
    public int? InspectionStateTypeId { get; set; }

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
    /// Named InitiatedByUser but keyed on created_by, so it resolves the record's creator.
    /// </summary>
    [ForeignKey("CreatedBy")]
    public UserDbo InitiatedByUser { get; set; } = null!;

    [ForeignKey("OrganisationId")]
    public OrganisationsDbo Organisation { get; set; } = null!;

    [ForeignKey("SiteId")]
    public IncidentLocationsDbo Site { get; set; } = null!;

    [ForeignKey("CategoryId")]
    public CategoryConfigurationsDbo Category { get; set; } = null!;

    /// <summary>
    /// This side has no foreign key attribute. EF Core pairs it with
    /// InspectionV2ChecksDbo.Inspection, whose InspectionId holds the key.
    /// </summary>
    public InspectionV2ChecksDbo Checks { get; set; } = null!;
}
