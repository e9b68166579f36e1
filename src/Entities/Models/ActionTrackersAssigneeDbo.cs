/*
 * Maps one row that links an action tracker to one assigned user. Both ids are plain integers with
 * no navigations, so callers join the tables themselves.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// Stores the association between an Action Tracker and the user who it is assigned to.
/// Maps to the existing action_trackers_assignees table.
/// </summary>
[Table("action_trackers_assignees")]
public class ActionTrackersAssigneeDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("action_tracker_id", TypeName = "INT")]
    public int ActionTrackerId { get; set; }

    [Column("assigned_to", TypeName = "INT")]
    public int AssignedToUserId { get; set; }

    /// <summary>
    /// EF Core stores the enum as a number, so renumbering RecordStatus members changes how
    /// existing rows read.
    /// </summary>
    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }
}
