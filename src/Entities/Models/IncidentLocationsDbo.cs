/*
 * Maps a location row. It is the target of the SiteId links on action trackers, audits, FIRs,
 * inspections, investigations and MocV2 records, and of purchase LocationId values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("incident_locations")]
public class IncidentLocationsDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int? OrganisationId { get; set; }

    [Column("location_name", TypeName = "VARCHAR(50)")]
    public string? LocationName { get; set; }

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    /// <summary>
    /// Independent of Status: nothing here ties the two together, so queries filter on whichever
    /// one they need.
    /// </summary>
    [Column("is_active", TypeName = "TINYINT")]
    public bool IsActive { get; set; }
}
