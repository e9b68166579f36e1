/*
 * Maps user_sections: each row links a user id to a section id inside an organisation and carries
 * a RecordStatus.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_sections")]
    public class UserSectionDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        /// <summary>
        /// UserId, SectionId and OrganisationId are bare ids with no navigations, so related rows
        /// need separate queries.
        /// </summary>
        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        [Column("section_id", TypeName = "INT")]
        public int SectionId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }

    }
}
