using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Push.Interfaces;

/// <summary>
/// Call CanHandle with the entity type first; Build fills the push data for types it accepts.
/// </summary>
public interface IPushDataBuilder
{
    bool CanHandle(string entityType);
    Dictionary<string, object> Build(NotificationEventDto request);
}
