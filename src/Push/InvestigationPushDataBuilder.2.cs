using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class InvestigationPushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "investigation";

        public bool CanHandle(string entityType)
        {
            // Matching ignores case and surrounding whitespace, and null or blank types never
            // match.
            return !string.IsNullOrWhiteSpace(entityType)
                && entityType.Trim().Equals(EntityType, StringComparison.OrdinalIgnoreCase);
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = EntityType
            };

            AddIfPresent(data, "InvestigationId", request.EntityContext.Get("investigationId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // viewLink takes precedence over investigationLink.
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("viewLink") ?? request.EntityContext.Get("investigationLink"));

            return data;
        }

        private static void AddIfPresent(Dictionary<string, object> data, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                data[key] = value;
            }
        }
    }
}
