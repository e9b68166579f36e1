/*
 * Maps the timezones lookup table: an id with region and code strings, referenced from
 * organisations through TimezoneId. No navigation leads back to the organisations that use a row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("timezones")]
    public class TimezonesDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("timezone_region", TypeName = "VARCHAR(250)")]
        public string TimezoneRegion { get; set; }

        [Column("timezone_code", TypeName = "VARCHAR(250)")]
        public string TimezoneCode { get; set; }
    }
}
