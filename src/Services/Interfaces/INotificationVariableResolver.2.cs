using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces;

public interface INotificationVariableResolver
{
    Dictionary<string, string> Resolve(NotificationVariableResolverContext context);
    /// <summary>
    /// overrides is optional and defaults to null; template and request may also be null.
    /// </summary>
    Dictionary<string, string> Resolve(
        object notificationDto,
        NotificationTemplatesDbo? template,
        NotificationEventDto? request,
        IReadOnlyDictionary<string, string>? overrides = null);
}
