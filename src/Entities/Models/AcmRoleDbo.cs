/*
 * Entity Framework Core mapping of the acm_roles table, exposing its INT key and its TINYINT
 * status column as the RecordStatus enum.
 */
using TELMEVO.Notification.Orchestrator.Entities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

[Table("acm_roles")]
public class AcmRoleDbo
{
    [Key, Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }
}
