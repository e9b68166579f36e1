/*
 * Turns one template, its resolved recipient users, the base variable values and the inbound event
 * into a list of dispatch requests, with the message id and organisation id passed alongside.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Push.Interfaces
{
    public interface IPushDispatchBuilder
    {
        Task<List<NotificationDispatcherRequestDto>> BuildAsync(
            string messageId,
            int orgId,
            NotificationTemplatesDbo notificationTemplate,
            List<UserDbo> recipientUsers,
            Dictionary<string, string> baseVariableValues,
            NotificationEventDto request);
    }
}
