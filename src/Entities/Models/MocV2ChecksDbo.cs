/*
 * Maps a row holding the action checks of a MocV2 record as one LONGTEXT string. moc_id links it
 * to moc_v2 by value only, with no navigation, so loading both takes a separate query or join.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("moc_v2_checks")]
public class MocV2ChecksDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("moc_id", TypeName = "INT")]
    public int MocId { get; set; }

    [Column("action_checks", TypeName = "LONGTEXT")]
    public string ActionChecks { get; set; } = null!;

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }
}
