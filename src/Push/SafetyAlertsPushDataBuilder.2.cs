using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class SafetyAlertsPushDataBuilder : IPushDataBuilder
    {
        /// <summary>
        /// This value is both the matched entity type and the EntityType sent to clients.
        /// </summary>
        private const string EntityType = "safety_alerts";

        public bool CanHandle(string entityType)
        {
            // The type is lower-cased and trimmed before it is compared.
            return entityType.ToLower().Trim() == EntityType;
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = EntityType
            };

            // Blank values leave the key out of the payload.
            AddIfPresent(data, "AlertId", request.EntityContext.Get("alertId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("alertLink"));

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
