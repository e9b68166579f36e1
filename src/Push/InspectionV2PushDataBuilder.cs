/*
 * Builds the push payload for inspection events under three accepted type names. It always tags
 * the result as inspection_v2 and adds the inspection id, organisation id and link from the entity
 * context when they have text.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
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
            // Trims, lower-cases and then compares exactly, so " Inspections " matches the third
            // alias, while a near-miss such as "inspection" (singular, without a suffix) does not.
            var normalized = entityType.Trim().ToLower();
            return normalized == InspectionV2EntityType ||
                normalized == InspectionsV2EntityType ||
                normalized == InspectionsEntityType;
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            // The tag is fixed whatever alias matched, so an event typed "inspections" still
            // produces EntityType "inspection_v2" in the payload.
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = InspectionV2EntityType
            };

            // inspectionId wins, and inspectionV2Id is consulted only when inspectionId is null.
            AddIfPresent(data, "InspectionId", request.EntityContext.Get("inspectionId") ?? request.EntityContext.Get("inspectionV2Id"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // Unlike most other builders, the link here comes only from inspectionLink, with no
            // viewLink fallback.
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("inspectionLink"));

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
