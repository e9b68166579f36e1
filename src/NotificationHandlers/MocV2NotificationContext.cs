/*
 * Holds the data for one change-management notification: the record, its latest action and latest
 * clarification, and prepared link, footer and department text. It also fixes the list of variable
 * names a template may refer to.
 */
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.NotificationHandlers;

public class MocV2NotificationContext
{
    public required MocV2Dbo Moc { get; init; }
    public MocV2Action? LatestAction { get; init; }
    public MocV2Action? LatestClarification { get; init; }
    /// <summary>
    /// These three text values default to empty strings rather than null, so an unset value still
    /// yields text.
    /// </summary>
    public string ViewLink { get; init; } = string.Empty;
    public string EmailFooter { get; init; } = string.Empty;
    public string DepartmentName { get; init; } = string.Empty;

    /// <summary>
    /// The names are plain strings, and nothing in this class ties them to the properties, so a new
    /// property needs its own entry here.
    /// </summary>
    public static readonly string[] VocabularyNames =
    [
        "MocUid",
        "Description",
        "CategoryName",
        "CategoryOfChange",
        "Status",
        "SiteName",
        "DepartmentName",
        "OrganisationName",
        "CreatedBy",
        "InitiatedBy",
        "CreatedOn",
        "MocStartDate",
        "MocEndDate",
        "DueDate",
        "ActionBy",
        "ActionOn",
        "Comment",
        "ClarificationBy",
        "ClarificationOn",
        "Clarification",
        "ViewLink",
        "EmailFooter"
    ];
}
