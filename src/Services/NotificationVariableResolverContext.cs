/*
 * Carries one Resolve call's inputs: the DTO read by reflection, the template, the triggering
 * request, and overrides applied last.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;

namespace TELMEVO.Notification.Orchestrator.Services
{
    public class NotificationVariableResolverContext
    {
        public object? NotificationDto { get; init; }

        public NotificationTemplatesDbo? Template { get; init; }

        public NotificationEventDto? Request { get; init; }

        public IReadOnlyDictionary<string, string>? Overrides { get; init; }
    }
}
