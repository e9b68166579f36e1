/*
 * Maps user_organisation membership rows linking a user to an organisation.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_organisation")]
    public class UserOrganisationDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Separate from Status: each row carries both a RecordStatus and this bool, and a query
        /// may need to test either or both.
        /// </summary>
        [Column("is_active", TypeName = "TINYINT")]
        public bool IsActive { get; set; }
    }
}
