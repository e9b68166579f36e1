/*
 * Maps user_acm_role, which assigns a role id to a user within an organisation. These rows are
 * gathered on UserDbo.UserRoles through UserId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_acm_role")]
    public class UserAcmRoleDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        [Column("acm_role_id", TypeName = "INT")]
        public int AcmRoleId { get; set; }
                
        [Column("org_id", TypeName = "INT")]
        public int OrgId { get; set; }

        /// <summary>
        /// The null! initializer only silences nullable warnings; the user is still null unless the
        /// query includes it.
        /// </summary>
        [ForeignKey("UserId")]
        public UserDbo User { get; set; } = null!;
    }
}
