namespace TELMEVO.Notification.Orchestrator.Contracts;

/// <summary>
/// Incoming event message; EntityType selects the handler and EventType selects the rule.
/// </summary>
public class NotificationEventDto
{
    /// <summary>
    /// ID of notification templates to be sent by notification service.
    /// null means rule is not found.
    /// 0 means templates is not required for particular rule.
    /// </summary>
    public int? TemplateId { get; set; }

    /// <summary>
    /// Describes the domain that produced the event (for example safety_alert, safety_kaizen_v2, work_permit_v2,
    /// audits_v2, investigation, inspections_v2, esg_purchase_v2). Handlers can branch on this value.
    /// </summary>
    public string EntityType { get; init; } = null!;

    /// <summary>
    /// Action that occurred on the entity (create, resolve, update, etc.). The orchestrator maps this to a
    /// notification rule so the same entity can trigger different flows by changing the event type.
    /// </summary>
    public string EventType { get; init; } = null!;

    /// <summary>
    /// Contains the identifiers needed to locate the full entity snapshot.
    /// API producers populate the property/value pairs below so workers can
    /// reload the exact record applicable to the reported event.
    /// </summary>
    public EntityContextDto EntityContext { get; init; } = new();

    /// <summary>
    /// ID of the ACM (Action Control Management) Role that document creator can define in notification rules to
    /// dynamically notify users with this Role.
    /// </summary>
    public int? NotifyRoleId { get; set; }

    /// <summary>
    /// ID of the User that document creator can define in notification rules to
    /// dynamically notify this User.
    /// </summary>
    public int? NotifyUserId { get; set; }

    /// <summary>
    /// A free form string that document creator can define in notification rules to define which actor
    /// should be notified dynamically while executing notification rule. For example, this can be used
    /// as "observation.raised_by_user_id" to notify the user who raised the observation.
    /// This text is used with ActorContext to determine the user to notify at runtime.
    /// </summary>
    public string? NotifyDynamicActor { get; set; }

    /// <summary>
    /// Additional supporting context that helps downstream handlers filter, sort,
    /// or enrich notifications (e.g., display labels or routing hints).
    /// </summary>
    public Dictionary<string, string>? Metadata { get; init; }

    /// <summary>
    /// Used internally by the orchestrator handlers to capture concrete entity fields such as creator or assignee IDs.
    /// Keys are the entity property names (e.g., "CreatedById"), values are the user IDs used during recipient resolution.
    /// </summary>
    public Dictionary<string, List<int>>? ActorContext { get; set; }
}
