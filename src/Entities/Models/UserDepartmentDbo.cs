/*
 * Maps user_departments: each row links a user id to a department id inside an organisation and
 * carries a RecordStatus. No navigations are declared, so related users or departments need their
 * own queries.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_departments")]
    public class UserDepartmentDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }
                
        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        [Column("department_id", TypeName = "INT")]
        public int DepartmentId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }
    }
}
