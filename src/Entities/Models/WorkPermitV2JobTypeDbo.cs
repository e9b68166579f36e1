/*
 * Maps a work_permit_job_types_v2 row that links one work permit to one category configuration.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("work_permit_job_types_v2")]
public class WorkPermitV2JobTypeDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    /// <summary>
    /// Both foreign keys are non-nullable ints, so EF treats the permit and category relationships
    /// as required.
    /// </summary>
    [Column("work_permit_id", TypeName = "INT")]
    public int WorkPermitId { get; set; }

    [Column("category_id", TypeName = "INT")]
    public int CategoryId { get; set; }

    /// <summary>
    /// Inactive rows still load, so any filtering by Status is up to the query.
    /// </summary>
    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    // Navigation properties
    [ForeignKey("WorkPermitId")]
    public WorkPermitV2Dbo WorkPermit { get; set; } = null!;

    [ForeignKey("CategoryId")]
    public CategoryConfigurationsDbo Category { get; set; } = null!;
}
