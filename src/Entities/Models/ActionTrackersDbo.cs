/*
 * Maps an action tracker row and its links to the reporting user, organisation, site and category.
 * Each of the four navigations names its foreign key property. EF Core fills a navigation only
 * when a query loads it, for example with Include. Assignees are kept in a separate link table
 * keyed by this row's id, and no navigation reaches them from here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Entities.Models;

/// <summary>
/// Stores Safety Action Tracker records.
/// Maps to the existing action_trackers table.
/// </summary>
[Table("action_trackers")]
public class ActionTrackersDbo
{
    [Key]
    [Column("id", TypeName = "INT")]
    public int Id { get; set; }

    [Column("organisation_id", TypeName = "INT")]
    public int OrganisationId { get; set; }

    /// <summary>
    /// Alphanumeric reference used for the Incident Code / SAT ID.
    /// </summary>
    [Column("uid", TypeName = "VARCHAR(255)")]
    public string? Uid { get; set; }

    [Column("site_id", TypeName = "INT")]
    public int? SiteId { get; set; }

    [Column("category_id", TypeName = "INT")]
    public int? CategoryId { get; set; }

    [Column("description", TypeName = "TEXT")]
    public string? Description { get; set; }

    /// <summary>
    /// Pipe-separated list of sections that are static/editable in the mobile app:
    /// e.g. "details|reported|descriptions|assignee"
    /// </summary>
    [Column("action_tracker_state", TypeName = "VARCHAR(500)")]
    public string? ActionTrackerState { get; set; }

    [Column("reported_by", TypeName = "INT")]
    public int? ReportedBy { get; set; }

    /// <summary>
    /// MySQL DATETIME holds no time zone, so the value is read back without zone information.
    /// </summary>
    [Column("action_tracker_timestamp", TypeName = "DATETIME")]
    public DateTime? ActionTrackerTimestamp { get; set; }

    [Column("due_date", TypeName = "DATETIME")]
    public DateTime? DueDate { get; set; }

    [Column("created_on", TypeName = "DATETIME")]
    public DateTime CreatedOn { get; set; }

    [Column("modified_on", TypeName = "DATETIME")]
    public DateTime ModifiedOn { get; set; }

    [Column("created_by", TypeName = "INT")]
    public int? CreatedBy { get; set; }

    [Column("modified_by", TypeName = "INT")]
    public int? ModifiedBy { get; set; }

    [Column("status", TypeName = "TINYINT")]
    public RecordStatus Status { get; set; }

    /// <summary>
    /// Nullable enum stored as a number in TINYINT, where null means no priority is set.
    /// Renumbering ActionTrackerPriority members changes the meaning of existing rows.
    /// </summary>
    [Column("priority", TypeName = "TINYINT")]
    public ActionTrackerPriority? Priority { get; set; }

    // Navigation properties
    [ForeignKey("ReportedBy")]
    public UserDbo? ReportedByUser { get; set; }

    [ForeignKey("OrganisationId")]
    public OrganisationsDbo? Organisation { get; set; }

    /// <summary>
    /// Points at incident_locations, not incident_sites. When SiteId is null there is no row to
    /// load, so Site stays null even when the query includes it.
    /// </summary>
    [ForeignKey("SiteId")]
    public IncidentLocationsDbo? Site { get; set; }

    [ForeignKey("CategoryId")]
    public CategoryConfigurationsDbo? Category { get; set; }
}
