/*
 * Maps organisation_preferences rows, which hold free-form page flags as LONGTEXT for an
 * organisation id. There is no navigation back to the organisation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    [Table("organisation_preferences")]
    public class OrganisationPreferencesDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("org_id", TypeName = "INT")]
        public int OrgId { get; set; }

        [Column("page_flags", TypeName = "LONGTEXT")]
        public string? PageFlags { get; set; }
    }
}
