using System.Text.Json;

namespace TELMEVO.Notification.Orchestrator.Services
{
    /// <summary>
    /// Extracts the location recorded against an investigation check and formats it with a site name
    /// when location-in-notification is enabled for the organisation.
    /// </summary>
    public static class ChecksLocationExtractor
    {
        /// <summary>
        /// Matched case-insensitively against the check's "Check" property, so "location" also
        /// qualifies.
        /// </summary>
        private const string LocationCheckName = "Location";

        private const string ModuleAssociationType = "module-association";

        /// <summary>
        /// Joins site and location, e.g. "North Yard" and "Bay 4" give "North Yard - Bay 4".
        /// </summary>
        private const string SiteLocationSeparator = " - ";

        /// <summary>
        /// Returns the site name, appended with the location check value when
        /// <paramref name="includeLocation"/> is true. Returns the site name unchanged when the
        /// location setting is off, the checks carry no location, or the checks JSON is invalid.
        /// </summary>
        public static string GetSiteName(string? siteName, string? checksJson, bool includeLocation)
        {
            var fullSiteName = siteName ?? string.Empty;
            if (!includeLocation)
            {
                return fullSiteName;
            }

            var location = GetLocation(checksJson);
            if (string.IsNullOrWhiteSpace(location))
            {
                return fullSiteName;
            }

            // With no site name the location stands alone rather than carrying a leading
            // separator.
            return string.IsNullOrWhiteSpace(fullSiteName)
                ? location
                : fullSiteName + SiteLocationSeparator + location;
        }

        /// <summary>
        /// Returns the value recorded for the location check within the checks JSON, or an empty
        /// string when it is absent or the JSON is invalid / not a supported shape.
        /// </summary>
        public static string GetLocation(string? checksJson)
        {
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return string.Empty;
            }

            try
            {
                // A parse failure surfaces as JsonException and falls back to an empty string; the
                // document is disposed on every path.
                using var document = JsonDocument.Parse(checksJson);
                return FindLocation(document.RootElement) ?? string.Empty;
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Walks the checks JSON recursively, returning the first module-association location
        /// value found. An object is checked itself before its property values, which are searched
        /// in document order, as are array items, so the checks payload is examined independently
        /// of its exact envelope shape.
        /// </summary>
        private static string? FindLocation(JsonElement element) =>
            element.ValueKind switch
            {
                JsonValueKind.Object => FindLocationInObject(element),
                JsonValueKind.Array => FindFirstLocation(element.EnumerateArray()),
                _ => null
            };

        /// <summary>
        /// Checks the object itself and then each child element for a location.
        /// </summary>
        private static string? FindLocationInObject(JsonElement element)
        {
            // A whitespace-only or untrimmable value counts as no match here, so the search moves
            // on into this object's children.
            var location = TryGetLocation(element);
            if (!string.IsNullOrWhiteSpace(location))
            {
                return location;
            }

            return FindFirstLocation(element.EnumerateObject().Select(p => p.Value));
        }

        private static string? FindFirstLocation(IEnumerable<JsonElement> elements)
        {
            foreach (var child in elements)
            {
                var location = FindLocation(child);
                // A non-null result stops the walk, so only the first match in document order is
                // used, even if it is blank.
                if (location != null)
                {
                    return location;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the location value when the element is the location check: an object whose
        /// <c>Check</c> is "Location" and whose type is "module-association", carrying the value as
        /// <c>DisplayValue</c>. Any other element returns null to continue the search.
        /// </summary>
        private static string? TryGetLocation(JsonElement element)
        {
            var isLocationCheck = PropertyEquals(element, "Check", LocationCheckName);
            var isModuleAssociation = PropertyEquals(element, "Type", ModuleAssociationType);
            // Both markers are required; a "Location" check of any other type is ignored.
            if (!isLocationCheck || !isModuleAssociation)
            {
                return null;
            }

            if (!element.TryGetProperty("DisplayValue", out var displayValue)
                || displayValue.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Surrounding whitespace is trimmed so the site-name join never doubles spaces.
            return displayValue.GetString()?.Trim();
        }

        private static bool PropertyEquals(JsonElement element, string propertyName, string expected) =>
            element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
            && string.Equals(value.GetString(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
