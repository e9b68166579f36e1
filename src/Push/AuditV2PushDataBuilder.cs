/*
 * Builds the extra push payload for audit_v2 events. The payload always carries a fixed EntityType
 * tag. It adds the audit id, organisation id and link from the event's entity context only when
 * each has text.
 */
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Push.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Push
{
    public class AuditV2PushDataBuilder : IPushDataBuilder
    {
        private const string EntityType = "audit_v2";

        /// <summary>
        /// Surrounding whitespace and letter case are ignored, so " Audit_V2 " matches, while null
        /// or blank types never do.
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
            // auditId is preferred and sourceRecordId is used only when auditId comes back null;
            // if Get yields an empty auditId, that blocks the fallback and the key is then
            // omitted.
            AddIfPresent(data, "AuditId", request.EntityContext.Get("auditId") ?? request.EntityContext.Get("sourceRecordId"));
            AddIfPresent(data, "OrganisationId", request.EntityContext.Get("orgId"));
            AddIfPresent(data, "LinkUrl", request.EntityContext.Get("viewLink"));
            return data;
        }
        /// <summary>
        /// Blank values are skipped rather than stored, so a key is either present with text or
        /// absent altogether.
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
