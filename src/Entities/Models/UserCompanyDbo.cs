/*
 * Maps user_companies, linking a user to a company id within an organisation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("user_companies")]
    public class UserCompanyDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("user_id", TypeName = "INT")]
        public int UserId { get; set; }

        /// <summary>
        /// The column is ptw_company_id while the property is CompanyId, and LINQ queries must use
        /// the property name.
        /// </summary>
        [Column("ptw_company_id", TypeName = "INT")]
        public int CompanyId { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }
    }
}
