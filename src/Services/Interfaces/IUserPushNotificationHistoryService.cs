/*
 * Records push history for one dispatch in a single call, taking the message id, the push
 * template, the recipient user ids, the resolved variable values, the routing data and the inbound
 * event.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IUserPushNotificationHistoryService
    {
        Task RecordAsync(
            string messageId,
            NotificationTemplatesDbo pushTemplate,
            List<int> userIds,
            Dictionary<string, string> variableValues,
            Dictionary<string, object> routingData,
            NotificationEventDto request);
    }
}
