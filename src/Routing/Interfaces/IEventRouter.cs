/*
 * Takes a message id and one inbound event, and returns no value.
 */
using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Routing.Interfaces
{
    public interface IEventRouter
    {
        Task ExecuteAsync(string messageId, NotificationEventDto request);
    }
}
