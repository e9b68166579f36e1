/*
 * Maps the organisations table: each organisation has a name, a status and an optional link to a
 * row in timezones.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("organisations")]
    public class OrganisationsDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("organisation_name", TypeName = "VARCHAR(250)")]
        public string OrganisationName { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        [Column("timezone_id", TypeName = "INT")]
        public int? TimezoneId { get; set; }

        /// <summary>
        /// Loaded only when the query includes it, because the property isn't virtual. When
        /// TimezoneId is null it stays null even then.
        /// </summary>
        [ForeignKey("TimezoneId")]
        public TimezonesDbo Timezone { get; set; }
    }

}
