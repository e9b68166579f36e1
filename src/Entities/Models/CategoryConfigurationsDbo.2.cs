using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models
{
    /// <summary>
    /// Named category scoped to an organisation and a module; permit job type names shown in
    /// notifications come from Name.
    /// </summary>
    [Table("category_configurations")]
    public class CategoryConfigurationsDbo
    {
        [Key]
        [Column("id", TypeName = "INT")]
        public int Id { get; set; }

        [Column("organisation_id", TypeName = "INT")]
        public int OrganisationId { get; set; }

        [Column("module_id", TypeName = "INT")]
        public int ModuleId { get; set; }

        /// <summary>
        /// May be null; the permit handler skips null or blank names.
        /// </summary>
        [Column("name", TypeName = "VARCHAR(200)")]
        public string? Name { get; set; }

        [Column("status", TypeName = "TINYINT")]
        public RecordStatus Status { get; set; }
    }
}
