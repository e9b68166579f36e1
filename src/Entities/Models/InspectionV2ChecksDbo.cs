/*
 * Maps the checks row of an inspection, which holds its check data as one LONGTEXT string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("inspection_checks_v2")]
public class InspectionV2ChecksDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("inspection_id", TypeName = "INT")]
    public int InspectionId { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    [Column("checks", TypeName = "LONGTEXT")]
    public string Checks { get; set; } = null!;

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    /// <summary>
    /// Paired with InspectionV2Dbo.Checks, this forms a one-to-one link through inspection_id, with
    /// this row as the dependent side.
    /// </summary>
    [ForeignKey("InspectionId")]
    public InspectionV2Dbo Inspection { get; set; } = null!;
}
