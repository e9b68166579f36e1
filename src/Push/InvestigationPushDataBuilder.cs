/*
 * Builds the push payload for investigation events: a fixed EntityType tag plus the investigation
 * id, organisation id and a link drawn from the event's entity context, each written only when
 * non-blank.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class InvestigationPushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "investigation";

        /// <summary>
        /// Null or blank types are rejected; otherwise the trimmed value is compared to
        /// "investigation" ignoring case.
        /// </summary>
        public bool CanHandle(string entityType)
        {
            return !string.IsNullOrWhiteSpace(entityType) &&
               entityType.Trim().Equals(EntityType, StringComparison.OrdinalIgnoreCase);
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = EntityType
            };

            AddIfPresent(data, "InvestigationId", request.EntityContext.Get("investigationId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // viewLink is used first, and investigationLink is used only when viewLink is null.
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
