/*
 * Returns UserDbo recipients for one event and organisation, with a message id passed in; siteId
 * and recordId are optional and default to null.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface INotificationRecipientResolver
    {
        Task<List<UserDbo>> ResolveAsync(
            string messageId,
            int orgId,
            NotificationEventDto request,
            int? siteId = default,
            int? recordId = default);
    }
}
