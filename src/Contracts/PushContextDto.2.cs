using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Contracts;

/// <summary>
/// Options for one push message. Unset enum properties fall back to the defaults below, not to the
/// first enum member.
/// </summary>
public class PushContextDto
{
    public AwsSnsPlatform Platform { get; set; }
    public string? Title { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>
    /// Two separate priorities: this one is serialized as min..max, Priority below as normal/high.
    /// </summary>
    public NotificationPriority NotificationPriority { get; set; } = NotificationPriority.DEFAULT;
    public DeliveryPriority Priority { get; set; } = DeliveryPriority.NORMAL;
    public SoundType Sound { get; set; } = SoundType.DEFAULT;
    public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;
    public NotificationVisibilityColor Color { get; set; } = NotificationVisibilityColor.BLUE;
    public ApnsCategoryType Category { get; set; } = ApnsCategoryType.DEFAULT;
    public string? Icon { get; set; }
    public bool IsActionable { get; set; }
    /// <summary>
    /// Null means no custom data payload is attached.
    /// </summary>
    public Dictionary<string, object>? Data { get; set; }
}
