/*
 * Builds the push payload for safety_alerts events: a fixed EntityType tag plus the alert id,
 * organisation id and link, each added from the entity context only when non-blank.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class SafetyAlertsPushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "safety_alerts";
        public bool CanHandle(string entityType)
        {
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return false;
            }
            // Lower-casing before trimming still yields a case- and whitespace-insensitive match,
            // so " Safety_Alerts " is accepted.
            return entityType.ToLower().Trim() == EntityType;
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = EntityType
            };

            AddIfPresent(data, "AlertId", request.EntityContext.Get("alertId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // The link comes only from alertLink, with no viewLink fallback.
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
