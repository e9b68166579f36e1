/*
 * Maps user_devices: a device type, a device id and an endpoint string registered against an
 * optional user, with a nullable on/off status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_devices")]
    public class UserDeviceDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("user_id", TypeName = "INT")]
        public int? UserId { get; set; }

        [Column("device_type", TypeName = "VARCHAR(50)")]
        public string? DeviceType { get; set; }

        [Column("device_id", TypeName = "VARCHAR(500)")]
        public string? DeviceId { get; set; }

        [Column("end_point", TypeName = "VARCHAR(500)")]
        public string? EndPoint { get; set; }

        /// <summary>
        /// A nullable bool has three states, so a filter on Status == true skips rows where it is
        /// null.
        /// </summary>
        [Column("status", TypeName = "TINYINT(1)")]
        public bool? Status { get; set; }

        [ForeignKey("UserId")]
        public UserDbo? User { get; set; } = null!;
    }
}
