using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Each row links an incident location to a user; both columns are nullable.
    /// </summary>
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
}
