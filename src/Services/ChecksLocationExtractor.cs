/*
 * Parses a checks JSON string and searches it depth-first for the first object that carries the
 * location marker, then optionally appends the location it finds to a site name. Every failure
 * along the way, whether empty input, malformed JSON or no marker, becomes an empty location
 * rather than an exception, so callers always get a string back.
 */
using System.Text.Json;

namespace TELMEVO.Notification.Orchestrator.Services;

/// <summary>
/// Extracts the location from serialized checks JSON. The location marker looks like:
/// {"Check": "Location", "Type": "module-association", "DisplayValue": "...", ...}
/// </summary>
public static class ChecksLocationExtractor
{
    private const string LocationCheckName = "Location";
    private const string ModuleAssociationType = "module-association";
    private const string SiteLocationSeparator = " - ";

    /// <summary>
    /// The site name alone by default, or "site - location" when includeLocation is true.
    /// The location is omitted when none is set.
    /// </summary>
    public static string GetSiteName(string? siteName, string? checksJson, bool includeLocation)
    {
        // A null site is treated as empty, so the result is never null.
        var site = siteName ?? string.Empty;
        if (!includeLocation) return site;

        var location = GetLocation(checksJson);
        if (string.IsNullOrWhiteSpace(location)) return site;

        // Site "North" with location "Dock 3" gives "North - Dock 3". A blank site gives just
        // "Dock 3".
        return string.IsNullOrWhiteSpace(site)
            ? location
            : site + SiteLocationSeparator + location;
    }

    public static string GetLocation(string? checksJson)
    {
        if (string.IsNullOrWhiteSpace(checksJson)) return string.Empty;

        try
        {
            // GetString copies the value into a new string, so the text survives disposal of the
            // pooled document.
            using var document = JsonDocument.Parse(checksJson);
            return FindLocation(document.RootElement) ?? string.Empty;
        }
        catch (JsonException)
        {
            // Malformed JSON reads as "no location".
            return string.Empty;
        }
    }

    /// <summary>
    /// Scalars cannot hold the marker, so only objects and arrays are searched.
    /// </summary>
    private static string? FindLocation(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Object => FindLocationInObject(element),
            JsonValueKind.Array => FindFirstLocation(element.EnumerateArray()),
            _ => null
        };
    }

    /// <summary>
    /// An object is checked as a marker before its children. A marker whose DisplayValue is blank
    /// falls through to searching its own properties.
    /// </summary>
    private static string? FindLocationInObject(JsonElement element)
    {
        var direct = TryGetLocation(element);
        if (!string.IsNullOrWhiteSpace(direct)) return direct;

        return FindFirstLocation(element.EnumerateObject().Select(p => p.Value));
    }

    /// <summary>
    /// Returns the first non-null result in document order. Lower levels pass up only non-blank
    /// text or null.
    /// </summary>
    private static string? FindFirstLocation(IEnumerable<JsonElement> elements)
    {
        foreach (var element in elements)
        {
            var location = FindLocation(element);
            if (location is not null) return location;
        }

        return null;
    }

    private static string? TryGetLocation(JsonElement element)
    {
        var isLocationCheck = PropertyEquals(element, "Check", LocationCheckName);
        var isModuleAssociation = PropertyEquals(element, "Type", ModuleAssociationType);
        // Both Check and Type must match, ignoring case.
        if (!isLocationCheck || !isModuleAssociation) return null;

        // A DisplayValue that is missing or not a JSON string disqualifies the object.
        if (!element.TryGetProperty("DisplayValue", out var displayValue) ||
            displayValue.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return displayValue.GetString()?.Trim();
    }

    /// <summary>
    /// A missing or non-string property counts as no match.
    /// </summary>
    private static bool PropertyEquals(JsonElement element, string propertyName, string expected)
    {
        return element.TryGetProperty(propertyName, out var property) &&
               property.ValueKind == JsonValueKind.String &&
               string.Equals(property.GetString(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
