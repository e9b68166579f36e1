/*
 * Maps a directed link from one record to another. Each end is identified by a module id and
 * record id pair, so one table can connect records across modules.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("module_record_associations")]
public class ModuleRecordAssociationDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("source_module_id", TypeName = "INT")]
    public int SourceModuleId { get; set; }

    /// <summary>
    /// A record id only identifies a row together with its module id, and no navigation or foreign
    /// key constrains either one.
    /// </summary>
    [Column("source_record_id", TypeName = "INT")]
    public int SourceRecordId { get; set; }

    [Column("target_module_id", TypeName = "INT")]
    public int TargetModuleId { get; set; }

    [Column("target_record_id", TypeName = "INT")]
    public int TargetRecordId { get; set; }

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }
}
