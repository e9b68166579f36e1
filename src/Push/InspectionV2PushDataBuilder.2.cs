/*
 * Turns a V2 inspection event into the data dictionary attached to a push notification, matching
 * three entity type spellings and copying any non-blank inspection id, organisation id and link
 * out of the event's entity context.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    /// <summary>
    /// Builds the push payload for V2 Inspections events. Handles the
    /// <c>inspection_v2</c>, <c>inspections_v2</c> and <c>inspections</c> entity types.
    /// </summary>
    public class InspectionV2PushDataBuilder : IPushDataBuilder
    {
        private const string InspectionV2EntityType = "inspection_v2";
        private const string InspectionsV2EntityType = "inspections_v2";
        private const string InspectionsEntityType = "inspections";

        public bool CanHandle(string entityType)
        {
            if (string.IsNullOrWhiteSpace(entityType))
            {
                return false;
            }

            // Trimming and lowercasing first lets " Inspections_V2 " match the same way as
            // "inspections_v2".
            var normalized = entityType.Trim().ToLower();
            return normalized == InspectionV2EntityType
                || normalized == InspectionsV2EntityType
                || normalized == InspectionsEntityType;
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            // The payload always reports "inspection_v2", even when the event arrived as
            // "inspections" or "inspections_v2".
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = InspectionV2EntityType
            };

            // The fallback to inspectionV2Id applies only when inspectionId is null. An empty or
            // blank inspectionId stops the fallback, and AddIfPresent then drops the key.
            AddIfPresent(data, "InspectionId", request.EntityContext.Get("inspectionId") ?? request.EntityContext.Get("inspectionV2Id"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("inspectionLink"));

            return data;
        }

        /// <summary>
        /// Null, empty or whitespace values leave the key out, so the payload only carries fields
        /// that were actually supplied.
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
