/*
 * Contract for push data builders, each reporting through CanHandle which entity types its Build
 * serves.
 */
using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Push.Interfaces
{
    public interface IPushDataBuilder
    {
        bool CanHandle(string entityType);
        Dictionary<string, object> Build(NotificationEventDto request);
    }
}
