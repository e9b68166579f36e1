/*
 * Turns a V2 work permit event into the data dictionary for a push notification. It accepts two
 * entity type spellings and copies any non-blank permit id, organisation id and link out of the
 * event's entity context.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    /// <summary>
    /// Builds the push payload for V2 work permits. Handles the
    /// <c>work_permit_v2</c> entity type and the <c>work_permits_v2</c> alias.
    /// </summary>
    public class WorkPermitV2PushDataBuilder : IPushDataBuilder
    {
        private const string WorkPermitV2EntityType = "work_permit_v2";
        private const string WorkPermitsV2EntityType = "work_permits_v2";

        public bool CanHandle(string entityType)
        {
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return false;
            }

            // Comparison is made on the trimmed, lowercased type, so case and surrounding spaces
            // do not affect the match.
            var normalized = entityType.Trim().ToLower();
            return normalized == WorkPermitV2EntityType || normalized == WorkPermitsV2EntityType;
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            // The payload reports "work_permit_v2" whichever of the two accepted spellings came
            // in.
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = WorkPermitV2EntityType
            };

            // Here the V2 key takes priority over workPermitId. The fallback only fires when the
            // first lookup is null, not when it is blank.
            AddIfPresent(data, "WorkPermitId", request.EntityContext.Get("workPermitV2Id") ?? request.EntityContext.Get("workPermitId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // viewLink is preferred, and workPermitLink is used only when viewLink is null.
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("viewLink") ?? request.EntityContext.Get("workPermitLink"));

            return data;
        }

        /// <summary>
        /// Skips null or whitespace values, so absent context keys never appear in the payload.
        /// </summary>
        private static void AddIfPresent(Dictionary<string, object> data, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                data[key] = value;
            }
        }
    }
}
