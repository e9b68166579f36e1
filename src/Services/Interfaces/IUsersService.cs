/*
 * Declares user lookups by a single id, by a list of ids, or by role with optional organization
 * and site filters, plus recipient resolution for a notification event and its template.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface IUsersService
    {
        Task<UserDbo> GetUserByIdAsync(int id);
        Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int? orgId = null, int? siteId = null);
        Task<List<string>> GetRecipientsAsync(string messageId, int orgId, NotificationEventDto request, NotificationTemplatesDbo notificationTemplate, int? siteId = null, int? recordId = null);
        Task<List<UserDbo>> GetUsersByIdsAsync(List<int> userIds);
        /// <summary>
        /// Takes the same arguments as GetRecipientsAsync but returns full user records instead of
        /// strings.
        /// </summary>
        Task<List<UserDbo>> GetRecipientsWithDetailsAsync(string messageId, int orgId, NotificationEventDto request, NotificationTemplatesDbo notificationTemplate, int? siteId = null, int? recordId = null);
    }
}
