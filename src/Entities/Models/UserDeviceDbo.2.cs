using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Mirror of the <c>user_devices</c> table: the device-token / endpoint registry.
    /// One row per user device; <see cref="EndPoint"/> is the endpoint ARN the push
    /// channel sends to. This service only reads it.
    /// </summary>
    [Table("user_devices")]
    public class UserDeviceDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        /// <summary>
        /// UserId is nullable. Rows without a user are filtered out when devices are fetched.
        /// </summary>
        [Column("user_id", TypeName = "INT")]
        public int? UserId { get; set; }

        [Column("device_type", TypeName = "VARCHAR(50)")]
        public string? DeviceType { get; set; }

        [Column("device_id", TypeName = "VARCHAR(500)")]
        public string? DeviceId { get; set; }

        /// <summary>
        /// This endpoint becomes the dispatch's only recipient.
        /// </summary>
        [Column("end_point", TypeName = "VARCHAR(500)")]
        public string? EndPoint { get; set; }

        /// <summary>
        /// Status is nullable. Only true counts as active, so rows where it is null or false are
        /// never returned.
        /// </summary>
        [Column("status", TypeName = "TINYINT(1)")]
        public bool? Status { get; set; }

        [ForeignKey("UserId")]
        public UserDbo? User { get; set; }
    }
}
