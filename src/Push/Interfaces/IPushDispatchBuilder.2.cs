using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Push.Interfaces;

public interface IPushDispatchBuilder
{
    /// <summary>
    /// Returns a list of dispatcher requests for one message, built from the template, recipients
    /// and base variables.
    /// </summary>
    Task<List<NotificationDispatcherRequestDto>> BuildAsync(
        string messageId,
        int orgId,
        NotificationTemplatesDbo notificationTemplate,
        List<UserDbo> recipientUsers,
        Dictionary<string, string> baseVariableValues,
        NotificationEventDto request);
}
