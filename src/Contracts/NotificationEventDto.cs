/*
 * Defines the inbound notification event and its parts. It says who to notify (a role, a user or
 * an actor, with TargetType) and how recipients are narrowed by scope. It names the organisation,
 * module and record the event concerns, and carries free-form parameter, metadata and actor maps.
 * The scope policy and the context's scope list both use RecipientScopeType values.
 */
namespace TELMEVO.Notification.Orchestrator.Contracts
{
    // ===== MAIN DTO =====
    public class NotificationEventDto
    {
        public int? TemplateId { get; set; }
        public string EntityType { get; init; }
        public string EventType { get; init; }
        public int? ModuleId { get; set; }
        public int? NotifyRoleId { get; set; }
        public int? NotifyUserId { get; set; }
        public string? NotifyDynamicActor { get; set; }
        /// <summary>
        /// Null when not set; no member of the enum has the value 0.
        /// </summary>
        public NotificationTargetType? TargetType { get; set; }
        public RecipientScopePolicyDto RecipientScopePolicy { get; set; }
        public NotificationContextDto NotificationContext { get; set; }
        /// <summary>
        /// Starts as an empty context with an empty Parameters map when none is supplied, so Get
        /// and TryGet work on events that carry no entity context.
        /// </summary>
        public EntityContextDto EntityContext { get; init; } = new EntityContextDto();

        /// <summary>
        /// Free-form key/value bag used to communicate cross-cutting domain values between
        /// the event publisher and the routing/push payload builders — values that don't
        /// belong on a strongly-typed contract but still need to flow through the dispatcher.
        /// Keys follow a <c>Category.Name</c> convention (e.g. <c>Push.ActionableScreenshotUrl</c>).
        /// </summary>
        public Dictionary<string, string> Metadata { get; init; }

        /// <summary>
        /// Actor userIds keyed by role name (e.g. <c>"SiteHSE"</c> → [alertApproverId]).
        /// Populated by the event producer; the resolver looks up <c>$model.ActorContext["SiteHSE"]</c>.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }

        /// <summary>
        /// Null unless set; each entry holds only a Name and an Address.
        /// </summary>
        public List<NonTelmevoRecipientDto> NonTelmevoRecipients { get; set; }
    }

    public class NonTelmevoRecipientDto
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    // ===== RECIPIENT SCOPE POLICY =====
    public class RecipientScopePolicyDto
    {
        /// <summary>
        /// Left unset, Mode is None, the zero value.
        /// </summary>
        public RecipientScopeMode Mode { get; set; }
        public List<RecipientScopeType> Scopes { get; set; } = new();
    }

    // ===== CONTEXT =====
    public class NotificationContextDto
    {
        public int OrganisationId { get; set; }

        public int ModuleId { get; set; }

        public string EntityType { get; set; }

        /// <summary>
        /// Nullable, unlike the organisation and module ids, which read as 0 when not set.
        /// </summary>
        public int? EntityId { get; set; }

        public List<NotificationContextScopeDto> Scopes { get; set; } = new();
    }

    public class NotificationContextScopeDto
    {
        public RecipientScopeType Type { get; set; }

        public List<int> Ids { get; set; } = new();
    }

    // ===== ENUMS =====
    public enum NotificationTargetType
    {
        Role = 1,
        User = 2,
        DynamicActor = 3,
        StaticActor = 4
    }

    public enum RecipientScopeMode
    {
        None = 0,
        All = 1,    // user must exist in all scopes
        Any = 2     // user must exist in at least one
    }

    public enum RecipientScopeType
    {
        /// <summary>
        /// Numbering starts at 1, so a default value of 0 matches no named scope.
        /// </summary>
        Site = 1,
        Department = 2,
        Section = 3,
        Area = 4,
        Company = 5     
    }
}
