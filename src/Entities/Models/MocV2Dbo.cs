/*
 * Maps a MocV2 row with its description, category of change, state text and start and end dates.
 * It also links to two users, the organisation, the site and the category. All five foreign keys
 * are non-nullable ints, so EF Core treats each relationship as required. The checks live in
 * moc_v2_checks, which refers back by moc_id; no navigation leads to them from this side.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("moc_v2")]
public class MocV2Dbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("site_id", TypeName = "INT")]
    public int SiteId { get; set; }

    [Column("moc_uid", TypeName = "VARCHAR")]
    public string MocUid { get; set; } = null!;

    [Column("category_id", TypeName = "INT")]
    public int CategoryId { get; set; }

    [Column("description", TypeName = "TEXT")]
    public string Description { get; set; } = null!;

    [Column("category_of_change", TypeName = "VARCHAR")]
    public string CategoryOfChange { get; set; } = null!;

    [Column("moc_state", TypeName = "VARCHAR")]
    public string MocState { get; set; } = null!;

    /// <summary>
    /// Kept apart from CreatedBy, so the initiator and the creator can be different users, each
    /// with its own navigation.
    /// </summary>
    [Column("initiated_by", TypeName = "INT")]
    public int InitiatedBy { get; set; }

    [Column("moc_start_date", TypeName = "DATETIME")]
    public DateTime? MocStartDate { get; set; }

    [Column("moc_end_date", TypeName = "DATETIME")]
    public DateTime? MocEndDate { get; set; }

    [Column("created_on", TypeName = "DATETIME")]
    public DateTime CreatedOn { get; set; }

    [Column("created_by", TypeName = "INT")]
    public int CreatedBy { get; set; }

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    [ForeignKey("CreatedBy")]
    public virtual UserDbo CreatedByUser { get; set; } = null!;

    /// <summary>
    /// Two navigations target UserDbo, so each names its foreign key. Without that, EF Core could
    /// not tell the two relationships apart.
    /// </summary>
    [ForeignKey("InitiatedBy")]
    public virtual UserDbo InitiatedByUser { get; set; } = null!;

    [ForeignKey("OrganisationId")]
    public virtual OrganisationsDbo Organisation { get; set; } = null!;

    [ForeignKey("SiteId")]
    public virtual IncidentLocationsDbo Site { get; set; } = null!;

    [ForeignKey("CategoryId")]
    public virtual CategoryConfigurationsDbo Category { get; set; } = null!;
}
