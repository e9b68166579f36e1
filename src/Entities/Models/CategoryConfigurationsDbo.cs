/*
 * Maps a category row scoped to an organisation and a module. Action tracker, audit, FIR,
 * inspection, investigation and MocV2 records reference it through their category_id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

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

    [Column("name", TypeName = "VARCHAR(200)")]
    public string Name { get; set; } = null!;

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }
}
