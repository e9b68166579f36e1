/*
 * Maps a row pairing a location with a user. Both ids are nullable and have no navigations, so
 * joins are left to the caller.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("incident_sites")]
public class IncidentSitesDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("incident_location_id", TypeName = "INT")]
    public int? IncidentLocationId { get; set; }

    [Column("user_id", TypeName = "INT")]
    public int? UserId { get; set; }
}
