/*
 * Builds the push payload for safety_kaizen_v2 events: a fixed EntityType tag plus a record id,
 * organisation id and link from the entity context, each kept only when it has text.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class SafetyKaizenV2PushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "safety_kaizen_v2";

        /// <summary>
        /// Null or blank types are rejected, and any other value is trimmed and compared ignoring
        /// case.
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

            // Four keys are tried in order, each only when the one before returned null: with no
            // safetyKaizenV2Id or safetyKaizenId but kaizenId "42", SafetyKaizenId becomes "42", and
            // sourceRecordId is read only when all three are null.
            AddIfPresent(data, "SafetyKaizenId",
                request.EntityContext.Get("safetyKaizenV2Id") ??
                request.EntityContext.Get("safetyKaizenId") ??
                request.EntityContext.Get("kaizenId") ??
                request.EntityContext.Get("sourceRecordId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("viewLink"));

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
