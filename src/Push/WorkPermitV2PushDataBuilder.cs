/*
 * Builds the push payload for work permit events under two accepted type names. It always tags the
 * result as work_permit_v2 and adds the permit id, organisation id and link from the entity
 * context when they have text.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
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
            // Trims and lower-cases before exact comparison, so "Work_Permits_V2" matches the
            // plural alias, while "work_permit" does not.
            var normalized = entityType.Trim().ToLower();
            return normalized == WorkPermitV2EntityType ||
                normalized == WorkPermitsV2EntityType;
        }

        public Dictionary<string, object> Build(NotificationEventDto request)
        {
            // The tag stays work_permit_v2 even when the event arrived as work_permits_v2.
            var data = new Dictionary<string, object>
            {
                ["EntityType"] = WorkPermitV2EntityType
            };

            // workPermitV2Id is tried first, and workPermitId is read only when it is null.
            AddIfPresent(data, "WorkPermitId",
                request.EntityContext.Get("workPermitV2Id") ??
                request.EntityContext.Get("workPermitId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            // viewLink is preferred, and workPermitLink is the fallback only when viewLink is
            // null.
            AddIfPresent(data, "LinkUrl",
                request.EntityContext.Get("viewLink") ??
                request.EntityContext.Get("workPermitLink"));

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
