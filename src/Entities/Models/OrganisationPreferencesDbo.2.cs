using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Page flags are stored as raw text and returned to callers unparsed.
    /// </summary>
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
