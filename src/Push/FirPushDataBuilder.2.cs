using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class FirPushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "fir";

        /// <summary>
        /// Matching ignores case and surrounding whitespace, and null or blank types never match.
        /// </summary>
        public bool CanHandle(string entityType)
        {
            return !string.IsNullOrWhiteSpace(entityType)
                && entityType.Trim().Equals(EntityType, StringComparison.OrdinalIgnoreCase);
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = EntityType
            };

            AddIfPresent(data, "FirId", request.EntityContext.Get("firId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // viewLink takes precedence over firLink. Keys whose values are blank are left out of
            // the payload rather than sent empty.
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("viewLink") ?? request.EntityContext.Get("firLink"));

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
