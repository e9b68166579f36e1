using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

/// <summary>
/// User lookups, plus recipient resolution for an event and a template.
/// </summary>
public interface IUsersService
{
    Task<UserDbo> GetUserByIdAsync(int id);

    /// <summary>
    /// When orgId is null, the lookup is not restricted to one organisation.
    /// </summary>
    Task<List<UserDbo>> GetUsersByRoleIdAsync(int roleId, int? orgId = null);

    /// <summary>
    /// Returns recipients as strings, for the given event, organisation and template.
    /// </summary>
    Task<List<string>> GetRecipientsAsync(string messageId, int orgId, NotificationEventDto request, NotificationTemplatesDbo notificationTemplate);

    Task<List<UserDbo>> GetUsersByIdsAsync(List<int> userIds);

    /// <summary>
    /// Same inputs as GetRecipientsAsync, but returns full user records instead of strings.
    /// </summary>
    Task<List<UserDbo>> GetRecipientsWithDetailsAsync(string messageId, int orgId, NotificationEventDto request, NotificationTemplatesDbo notificationTemplate);
}
