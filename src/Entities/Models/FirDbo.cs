/*
 * Maps a FIR row with its state text, state type and timestamps, and links to creator, modifier,
 * organisation, site and category. Two navigations target UserDbo, so each names its own foreign
 * key to keep the created and modified relationships apart. OrganisationId is required, while the
 * other four foreign keys are nullable. Each of those four navigations stays null whenever its id
 * is null or the query does not load it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// Stores employee safety observation / safety interaction records.
/// Maps to the existing FIR table.
/// </summary>
[Table("fir")]
public class FirDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    /// <summary>
    /// Alphanumeric reference number used for the Incident Code / FIR ID.
    /// </summary>
    [Column("uid", TypeName = "VARCHAR(255)")]
    public string? Uid { get; set; }

    [Column("site_id", TypeName = "INT")]
    public int? SiteId { get; set; }
    
    [Column("category_id", TypeName = "INT")]
    public int? CategoryId { get; set; }
    
    /// <summary>
    /// No TypeName is given here, so EF Core uses the provider's default integer mapping for this
    /// column.
    /// </summary>
    [Column("fir_state_type_id")]
    public int? FirStateTypeId { get; set; }

    /// <summary>
    /// Pipe-separated list of sections that are static/editable in the mobile app:
    /// e.g. "details|observation|department|nearmiss|categoryType"
    /// </summary>
    [Column("fir_state", TypeName = "VARCHAR(500)")]
    public string? FirState { get; set; }

    /// <summary>
    /// MySQL DATETIME carries no time zone, so writers and readers have to agree on the zone.
    /// </summary>
    [Column("fir_timestamp", TypeName = "DATETIME")]
    public DateTime? FirTimestamp { get; set; }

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
    [ForeignKey("ModifiedBy")]
    public UserDbo? ModifiedByUser { get; set; }

    [ForeignKey("CreatedBy")]
    public UserDbo? CreatedByUser { get; set; }

    [ForeignKey("OrganisationId")]
    public OrganisationsDbo? Organisation { get; set; }

    [ForeignKey("SiteId")]
    public IncidentLocationsDbo? Site { get; set; }

    [ForeignKey("CategoryId")]
    public CategoryConfigurationsDbo? Category { get; set; }
}
