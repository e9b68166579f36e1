using TELMEVO.Notification.Orchestrator.Entities.Enums;

namespace TELMEVO.Notification.Orchestrator.Contracts;

/// <summary>
/// Every field except Recipients is nullable, so consumers must cope with a missing template,
/// channel or version.
/// </summary>
public class NotificationDispatcherRequestDto
{
    public int? TemplateId { get; set; }

    public string? EventType { get; set; }

    public NotificationChannel? Channel { get; set; }

    public int? Version { get; set; }

    public NotificationRecipientDto Recipients { get; set; } = null!;

    public Dictionary<string, string>? Variables { get; set; }
}

/// <summary>
/// Record type, but the lists are mutable and their contents are excluded from value equality,
/// which compares list references.
/// </summary>
public record NotificationRecipientDto
{
    public List<string> ToRecipients { get; set; } = new List<string>();

    public List<string> CcRecipients { get; set; } = new List<string>();
}
