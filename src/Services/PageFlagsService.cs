using System.Text.Json;
using TELMEVO.Notification.Orchestrator.Repositories.Interfaces;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services
{
    /// <summary>
    /// Reads per-organisation, per-module page flags from the organisation's preferences column.
    /// </summary>
    public class PageFlagsService : IPageFlagsService
    {
        private const string AcmModuleIdKey = "acmModuleId";
        private const string NeedLocationInNotificationKey = "NeedLocationInNotification";

        private readonly IOrganisationPreferencesRepository _organisationPreferencesRepository;

        public PageFlagsService(IOrganisationPreferencesRepository organisationPreferencesRepository)
        {
            _organisationPreferencesRepository = organisationPreferencesRepository;
        }

        public async Task<bool> IsLocationInNotificationEnabledAsync(int orgId, int? acmModuleId)
        {
            // Without an ACM module context there are no page flags to read; keep location out of
            // the notification rather than including an empty location.
            if (!acmModuleId.HasValue)
            {
                // Page flags are stored per module, so without a module there is nothing to look
                // up.
                return false;
            }

            var pageFlags = await _organisationPreferencesRepository.GetPageFlagsAsync(orgId).ConfigureAwait(false);
            return IsFlagEnabled(pageFlags, acmModuleId.Value, NeedLocationInNotificationKey);
        }

        /// <summary>
        /// The preferences column holds an array whose entries may be inline objects or JSON-encoded
        /// strings, and each entry carries its own module id so flags can differ per module. Entries
        /// that are not for the requested module are skipped; a missing or malformed flag is disabled.
        /// </summary>
        private static bool IsFlagEnabled(string? pageFlags, int acmModuleId, string flagName)
        {
            if (string.IsNullOrWhiteSpace(pageFlags))
            {
                return false;
            }

            try
            {
                using var document = JsonDocument.Parse(pageFlags);
                // A root that is not an array throws InvalidOperationException, which is caught
                // below and treated as disabled.
                foreach (var entry in document.RootElement.EnumerateArray())
                {
                    var flag = GetFlagForModule(entry, acmModuleId, flagName);
                    if (flag.HasValue)
                    {
                        // The first entry for the module decides the result, and later entries for
                        // the same module are ignored.
                        return flag.Value;
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // Treat invalid preference JSON as disabled for this template rather than failing
                // notification rendering.
            }

            return false;
        }

        /// <summary>
        /// Returns the flag value when the element is the wanted module's flags, handling both an
        /// inline entry and one still serialized as a string. Returns null when the element is not
        /// for the wanted module, so the caller keeps searching.
        /// </summary>
        private static bool? GetFlagForModule(JsonElement entry, int acmModuleId, string flagName)
        {
            if (entry.ValueKind == JsonValueKind.String)
            {
                // Entry is still a JSON-encoded string; parse it and re-evaluate inline.
                using var nested = JsonDocument.Parse(entry.GetString()!);
                return GetFlagForModule(nested.RootElement, acmModuleId, flagName);
            }

            if (!IsModuleEntry(entry, acmModuleId))
            {
                return null;
            }

            return IsTrue(entry, flagName);
        }

        private static bool IsModuleEntry(JsonElement entry, int acmModuleId)
        {
            if (entry.ValueKind != JsonValueKind.Object
                || !entry.TryGetProperty(AcmModuleIdKey, out var moduleId))
            {
                return false;
            }

            return moduleId.ValueKind switch
            {
                JsonValueKind.Number => moduleId.TryGetInt32(out var numericModuleId) && numericModuleId == acmModuleId,
                JsonValueKind.String => int.TryParse(moduleId.GetString(), out var parsedModuleId) && parsedModuleId == acmModuleId,
                _ => false
            };
        }

        private static bool IsTrue(JsonElement entry, string flagName)
        {
            if (!entry.TryGetProperty(flagName, out var value))
            {
                return false;
            }

            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.String => bool.TryParse(value.GetString(), out var parsedValue) && parsedValue,
                _ => false
            };
        }
    }
}
