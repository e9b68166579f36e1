/*
 * Maps a visitor management row with its state text, plus links to its organisation, site, the
 * visitor's user, the person to visit and its creator.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// The enum Status is stored as its number in a TINYINT column, while VisitorState is kept as free
/// text with no enum behind it.
/// </summary>
[Table("visitor_management")]
public class VisitorManagementDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("uid", TypeName = "VARCHAR")]
    public string? Uid { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("site_id", TypeName = "INT")]
    public int SiteId { get; set; }

    /// <summary>
    /// Nullable, so a row may have no visitor user; VisitorUser then has no row to load.
    /// </summary>
    [Column("visitor_user_id", TypeName = "INT")]
    public int? VisitorUserId { get; set; }

    /// <summary>
    /// Nullable like VisitorUserId; when it is null, PersonToVisitUser has no row to load.
    /// </summary>
    [Column("person_to_visit", TypeName = "INT")]
    public int? PersonToVisit { get; set; }

    [Column("visitor_state", TypeName = "VARCHAR")]
    public string? VisitorState { get; set; }

    [Column("created_on", TypeName = "DATETIME")]
    public DateTime CreatedOn { get; set; }

    [Column("created_by", TypeName = "INT")]
    public int CreatedBy { get; set; }

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    [ForeignKey("OrganisationId")]
    public virtual OrganisationsDbo? Organisation { get; set; }

    /// <summary>
    /// site_id points at an incident location row, not at a separate sites table.
    /// </summary>
    [ForeignKey("SiteId")]
    public virtual IncidentLocationsDbo? Site { get; set; }

    /// <summary>
    /// Three navigations point at UserDbo. Each ForeignKey attribute names its own key property, so
    /// EF Core knows which column backs which user instead of having to infer it.
    /// </summary>
    [ForeignKey("VisitorUserId")]
    public virtual UserDbo? VisitorUser { get; set; }

    [ForeignKey("PersonToVisit")]
    public virtual UserDbo? PersonToVisitUser { get; set; }

    [ForeignKey("CreatedBy")]
    public virtual UserDbo? CreatedByUser { get; set; }
}
