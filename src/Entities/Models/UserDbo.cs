/*
 * Maps the users table: names, email, phone and WhatsApp contact details, a status and the user's
 * role rows. Country codes are stored apart from the numbers, so a full number means combining
 * each pair.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("users")]
    public class UserDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("first_name", TypeName = "VARCHAR(50)")]
        public string? FirstName { get; set; }

        [Column("last_name", TypeName = "VARCHAR(50)")]
        public string? LastName { get; set; }

        [Column("display_name", TypeName = "VARCHAR(50)")]
        public string? DisplayName { get; set; }

        [Column("email", TypeName = "VARCHAR(256)")]
        public string? Email { get; set; }

        /// <summary>
        /// NotMapped keeps this property out of the database. It is never loaded by a query and
        /// never saved, so it holds only what code sets on the instance.
        /// </summary>
        [NotMapped]
        public string? DirectAddress { get; set; }

        [Column("country_code", TypeName = "VARCHAR(10)")]
        public string? CountryCode { get; set; }

        [Column("mobile_number", TypeName = "VARCHAR(20)")]
        public string? MobileNumber { get; set; }

        [Column("whatsapp_country_code", TypeName = "VARCHAR(10)")]
        public string? WhatsappCountryCode { get; set; }

        [Column("whatsapp_number", TypeName = "VARCHAR(20)")]
        public string? WhatsappNumber { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Filled from the UserAcmRoleDbo rows whose UserId matches, and only when the query
        /// includes them. Otherwise it stays null.
        /// </summary>
        public ICollection<UserAcmRoleDbo>? UserRoles { get; set; }
    }
}
