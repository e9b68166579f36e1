/*
 * Maps an audit row with its date range, state text and state type, plus links to its creator,
 * organisation, site and category. Every foreign key here is a non-nullable int, so EF Core treats
 * each of these relationships as required. The navigations start as null! and hold a value only
 * after a query loads them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("audits_v2")]
public class AuditV2Dbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    /// <summary>
    /// As a non-nullable string, uid is treated by EF Core as a required column. null! only
    /// silences the compiler until a value is set.
    /// </summary>
    [Column("uid", TypeName = "VARCHAR")]
    public string Uid { get; set; } = null!;

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("site_id", TypeName = "INT")]
    public int SiteId { get; set; }

    [Column("category_id", TypeName = "INT")]
    public int CategoryId { get; set; }

    [Column("start_date", TypeName = "DATETIME")]
    public DateTime? StartDate { get; set; }

    [Column("end_date", TypeName = "DATETIME")]
    public DateTime? EndDate { get; set; }

    [Column("audit_state", TypeName = "VARCHAR")]
    public string AuditState { get; set; } = null!;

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

    /// <summary>
    /// Only CreatedBy has a user navigation; ModifiedBy is a bare id.
    /// </summary>
    [ForeignKey("CreatedBy")]
    public virtual UserDbo CreatedByUser { get; set; } = null!;

    [ForeignKey("OrganisationId")]
    public virtual OrganisationsDbo Organisation { get; set; } = null!;

    [ForeignKey("SiteId")]
    public virtual IncidentLocationsDbo Site { get; set; } = null!;

    [ForeignKey("CategoryId")]
    public virtual CategoryConfigurationsDbo Category { get; set; } = null!;
}
