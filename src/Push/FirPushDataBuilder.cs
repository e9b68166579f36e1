/*
 * Builds the push payload for fir events: a fixed EntityType tag plus the record id, organisation
 * id and link, each taken from the event's entity context and added only when it has text.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class FirPushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "fir";

        /// <summary>
        /// The match is on the trimmed value and ignores case, so "FIR" is accepted; null or
        /// whitespace-only input returns false.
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

            AddIfPresent(data, "FirId", request.EntityContext.Get("firId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // viewLink takes priority, and firLink is read only when viewLink is null; an empty
            // viewLink therefore leaves LinkUrl out.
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
