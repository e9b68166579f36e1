/*
 * Maps an investigation row with its reference, state text and links to organisation, site and
 * category. OrganisationId is required, while SiteId and CategoryId are nullable. That makes Site
 * and Category optional links even though they are declared with null!. There are no user
 * navigations; CreatedBy and ModifiedBy are bare nullable ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// Represents an investigation record for an incident report.
/// Maps to the investigations table.
/// </summary>
[Table("investigations")]
public class InvestigationDbo
{
    /// <summary>
    /// Primary key.
    /// </summary>
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    /// <summary>
    /// Organisation the investigation belongs to.
    /// </summary>
    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    /// <summary>
    /// Unique reference for the investigation (IV-YYYY-MM-DD format).
    /// </summary>
    [Column("investigation_uid", TypeName = "VARCHAR(255)")]
    public string InvestigationUid { get; set; } = null!;

    /// <summary>
    /// Site/location associated with this investigation.
    /// </summary>
    [Column("site_id", TypeName = "INT")]
    public int? SiteId { get; set; }

    /// <summary>
    /// Category associated with this investigation.
    /// </summary>
    [Column("category_id", TypeName = "INT")]
    public int? CategoryId { get; set; }

    /// <summary>
    /// Required and limited to 500 characters. null! only silences the compiler, so a new instance
    /// holds null until the state is set.
    /// </summary>
    [Column("investigation_state", TypeName = "VARCHAR(500)")]
    public string InvestigationState { get; set; } = null!;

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

    // Navigation properties
    [ForeignKey("OrganisationId")]
    public OrganisationsDbo Organisation { get; set; } = null!;

    /// <summary>
    /// When SiteId is null there is no row to load, so Site stays null even under Include.
    /// </summary>
    [ForeignKey("SiteId")]
    public IncidentLocationsDbo Site { get; set; } = null!;

    [ForeignKey("CategoryId")]
    public CategoryConfigurationsDbo Category { get; set; } = null!;
}
