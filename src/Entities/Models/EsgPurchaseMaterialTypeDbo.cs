using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// ESG purchase material type configuration.
/// Used to categorize purchases.
/// </summary>
[Table("esg_purchase_material_types")]
public class EsgPurchaseMaterialTypeDbo
{
    /// <summary>
    /// Primary key.
    /// </summary>
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    /// <summary>
    /// Display name of the material type.
    /// </summary>
    [Column("name", TypeName = "VARCHAR(100)")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// Date the record was created.
    /// </summary>
    [Column("created_on", TypeName = "DATETIME")]
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Date the record was last modified.
    /// </summary>
    [Column("modified_on", TypeName = "DATETIME")]
    public DateTime ModifiedOn { get; set; }

    /// <summary>
    /// ID of the user who created the record.
    /// </summary>
    [Column("created_by", TypeName = "INT")]
    public int? CreatedBy { get; set; }

    /// <summary>
    /// ID of the user who last modified the record.
    /// </summary>
    [Column("modified_by", TypeName = "INT")]
    public int? ModifiedBy { get; set; }

    /// <summary>
    /// Record lifecycle status.
    /// </summary>
    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    /// <summary>
    /// Organisation this material type belongs to.
    /// </summary>
    [Column("organisation_id", TypeName = "INT")]
    public int? OrganisationId { get; set; }

    /// <summary>
    /// Configuration data for the material type.
    /// </summary>
    [Column("configuration", TypeName = "LONGTEXT")]
    public string? Configuration { get; set; }

    /// <summary>
    /// Short code for the material type.
    /// </summary>
    [Column("short_code", TypeName = "VARCHAR(20)")]
    public string? ShortCode { get; set; }
}
