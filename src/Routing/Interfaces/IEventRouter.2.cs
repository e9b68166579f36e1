using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Routing.Interfaces;

/// <summary>
/// Sends an incoming event to its handler, using the message id to tell messages apart.
/// </summary>
public interface IEventRouter
{
    Task ExecuteAsync(string messageId, NotificationEventDto request);
}
