/*
 * Builds string-valued template variables. A contributor reports through CanContribute whether it
 * applies to a resolver context, and Contribute writes entries into a dictionary passed to it. The
 * resolver has two forms: one works from a context, and the other takes a DTO, a template, the
 * event and optional read-only overrides.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services.Interfaces
{
    public interface INotificationVariableResolver
    {
        Dictionary<string, string> Resolve(NotificationVariableResolverContext context);

        Dictionary<string, string> Resolve(
            object notificationDto,
            NotificationTemplatesDbo template,
            NotificationEventDto request,
            IReadOnlyDictionary<string, string> overrides = null);
    }
}
