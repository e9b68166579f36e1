/*
 * Builds the flat name-to-string map that templates are rendered against, layering sources in a
 * fixed order in which later steps can overwrite earlier ones. Public scalar properties of the
 * notification DTO are read by reflection into a case-insensitive lookup under several naming
 * styles and copied raw. Request fields, canonical names and display names taken from nested
 * objects are then laid over them, followed by placeholders for the template's declared variables,
 * contributor output and finally caller overrides. The output map is case-sensitive, so canonical
 * values are written under both PascalCase and camelCase keys.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using System.Text;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Entities.Models;
using TELMEVO.Notification.Orchestrator.Services.Interfaces;

namespace TELMEVO.Notification.Orchestrator.Services
{
    public class NotificationVariableResolver : INotificationVariableResolver
    {
        /// <summary>
        /// Separators accepted in the template's Variables list, so "SiteName, CategoryName;Status"
        /// declares three names.
        /// </summary>
        private static readonly char[] VariableDelimiters = [',', ';'];

        /// <summary>
        /// Contributors run in the order this sequence yields them; each one may read and overwrite
        /// entries added by earlier steps and by earlier contributors.
        /// </summary>
        private readonly IEnumerable<INotificationVariableContributor> _contributors;

        public NotificationVariableResolver(IEnumerable<INotificationVariableContributor> contributors)
        {
            _contributors = contributors;
        }

        /// <summary>
        /// Wraps its arguments into a context and delegates; overrides default to none, which makes
        /// ApplyOverrides return at once.
        /// </summary>
        public Dictionary<string, string> Resolve(
            object notificationDto,
            NotificationTemplatesDbo? template,
            NotificationEventDto? request,
            IReadOnlyDictionary<string, string>? overrides = null) =>
            Resolve(new NotificationVariableResolverContext
            {
                NotificationDto = notificationDto,
                Template = template,
                Request = request,
                Overrides = overrides
            });

        public Dictionary<string, string> Resolve(NotificationVariableResolverContext context)
        {
            // Uses the default ordinal comparer, so "SiteName" and "siteName" are separate
            // entries; that is why values are written under several casings and why overrides must
            // rewrite case variants.
            var variables = new Dictionary<string, string>();

            // Unlike the output map, this lookup ignores case, which the canonical steps below
            // rely on.
            var sourceValues = BuildSourceValues(context.NotificationDto);
            // Raw entries go in first, so any raw entry whose name matches a canonical alias, such
            // as Description, is overwritten by the later steps.
            AddRawSourceAliases(variables, sourceValues);
            // Runs after the raw copy, so EntityType, EventType and TemplateId come from the
            // request even when the DTO has same-named properties.
            AddRequestDefaults(variables, context.Request, context.Template);
            AddCanonicalDefaults(variables, context.NotificationDto, sourceValues);
            // Placeholders copy whatever case-insensitive match exists at this point, which is
            // before contributors and overrides have run.
            ApplyTemplateVariablePlaceholders(variables, context.Template);

            // Module-specific variables are computed by contributors so this resolver stays module agnostic.
            ApplyContributors(variables, context);

            // Explicitly supplied values (for example, the location suffix appended to SiteName by
            // the service) take precedence over raw entity values and are propagated to alias variants.
            ApplyOverrides(variables, context.Overrides);

            return variables;
        }

        private void ApplyContributors(Dictionary<string, string> variables, NotificationVariableResolverContext context)
        {
            foreach (var contributor in _contributors)
            {
                // CanContribute is asked on every call with the same context, so a contributor can
                // opt out per notification; Contribute changes the shared map in place.
                if (contributor.CanContribute(context))
                {
                    contributor.Contribute(context, variables);
                }
            }
        }

        private static void ApplyOverrides(Dictionary<string, string> variables, IReadOnlyDictionary<string, string>? overrides)
        {
            if (overrides == null)
            {
                return;
            }

            foreach (var (key, value) in overrides)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // A null override value becomes an empty string, which still overwrites the
                // existing entry.
                SetAllCaseVariants(variables, key, NormalizeValue(value));
            }
        }

        private static void SetAllCaseVariants(Dictionary<string, string> variables, string key, string value)
        {
            // Rewrite the variable and any case-variant keys already present (for example CategoryName
            // and categoryName) so each render path resolves the appended value.
            variables[key] = value;

            // Example: for key "SiteName" with "SiteName", "siteName" and "site_name" present, the
            // exact write covers the first, this list holds only "siteName", and "site_name" keeps
            // its raw value because it differs in more than case.
            var variantKeys = variables.Keys
                .Where(existingKey => !string.Equals(existingKey, key, StringComparison.Ordinal)
                    && existingKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var variantKey in variantKeys)
            {
                variables[variantKey] = value;
            }
        }

        // Collect the source's public scalar properties under their own, camel-case, snake-case and
        // column names so raw state-style columns are still discoverable and case-insensitive lookups keep working.
        private static Dictionary<string, string> BuildSourceValues(object? source)
        {
            // Because the lookup ignores case, "SiteId" and its camel form "siteId" share one
            // slot, and the stored key keeps the casing of its first insertion.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return values;
            }

            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers need arguments to be read, so they are skipped.
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var value = property.GetValue(source);
                // Unwraps Nullable<T>, so int? or DateTime? properties count as scalars; nested
                // objects are reached only through GetNestedDisplayValue.
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                if (IsScalarType(propertyType))
                {
                    // Example: property CreatedOn adds "CreatedOn" (camel "createdOn" lands in the
                    // same slot) and snake "created_on", which is the name AddCanonicalDefaults
                    // looks up.
                    AddSourceValue(values, property.Name, value);
                    AddSourceValue(values, ToCamelCase(property.Name), value);
                    AddSourceValue(values, ToSnakeCase(property.Name), value);

                    // A [Column] name such as "site_id" adds that key plus "SiteId" and "siteId"
                    // derived from it, so a property whose own name differs still reaches the
                    // canonical lookups.
                    var columnAttribute = property.GetCustomAttribute<ColumnAttribute>();
                    if (!string.IsNullOrWhiteSpace(columnAttribute?.Name))
                    {
                        AddSourceValue(values, columnAttribute.Name, value);
                        AddSourceValue(values, ToPascalCase(columnAttribute.Name), value);
                        AddSourceValue(values, ToCamelCase(ToPascalCase(columnAttribute.Name)), value);
                    }
                }
            }

            return values;
        }

        private static void AddRawSourceAliases(Dictionary<string, string> variables, Dictionary<string, string> sourceValues)
        {
            foreach (var sourceValue in sourceValues)
            {
                AddIfMissing(variables, sourceValue.Key, sourceValue.Value);
            }
        }

        private static void AddRequestDefaults(
            Dictionary<string, string> variables,
            NotificationEventDto? request,
            NotificationTemplatesDbo? template)
        {
            // Without a request, no EntityType, EventType or TemplateId entries are written at
            // all, whereas the canonical step writes empty strings.
            if (request == null)
            {
                return;
            }

            AddAliases(variables, request.EntityType, "EntityType", "entityType");
            AddAliases(variables, request.EventType, "EventType", "eventType");
            // The request's template id wins; the template's own Id is only the fallback.
            AddAliases(variables, request.TemplateId ?? template?.Id, "TemplateId", "templateId");
        }

        private static void AddCanonicalDefaults(
            Dictionary<string, string> variables,
            object? notificationDto,
            Dictionary<string, string> sourceValues)
        {
            // Each AddAliases call writes its aliases unconditionally, so a missing source value
            // yields empty-string entries that replace any raw entry of the same name.
            AddAliases(variables, GetSourceValue(sourceValues, "id"), "Id", "id");
            // UID falls back to investigation_uid only when uid is absent or blank.
            AddAliases(variables, GetSourceValue(sourceValues, "uid", "investigation_uid"), "UID", "Uid", "uid");
            AddAliases(variables, GetSourceValue(sourceValues, "created_on"), "CreatedOn", "createdOn");

            AddAliases(variables, GetSourceValue(sourceValues, "category_id"), "CategoryId", "categoryId");
            AddAliases(variables, GetSourceValue(sourceValues, "organisation_id"), "OrganisationId", "organisationId");
            AddAliases(variables, GetSourceValue(sourceValues, "site_id"), "SiteId", "siteId");
            AddAliases(variables, GetSourceValue(sourceValues, "description"), "Description", "description");

            var state = GetStateValue(sourceValues);
            AddAliases(variables, state, "Status", "status", "State", "state");

            AddAliases(variables, GetSourceValue(sourceValues, "created_by"), "CreatedById", "createdById");
            AddAliases(variables, GetSourceValue(sourceValues, "reported_by"), "ReportedById", "reportedById");
            AddAliases(variables, GetSourceValue(sourceValues, "initiated_by"), "InitiatedById", "initiatedById");

            // Display names for the related entities, when the source DTO supplies them as nested
            // objects (e.g. Category, Organisation, Site). Falls back gracefully when absent.
            AddAliases(variables, GetNestedDisplayValue(notificationDto, "Category"), "CategoryName", "categoryName");
            AddAliases(variables, GetNestedDisplayValue(notificationDto, "Organisation"), "OrganisationName", "organisationName");
            AddAliases(variables, GetNestedDisplayValue(notificationDto, "Site"), "SiteName", "siteName");

            // Person display names, resolved from the related user records when the source DTO
            // supplies nested Created/Reported/InitiatedBy users.
            AddActorAliases(variables, notificationDto);
        }

        private static void AddActorAliases(Dictionary<string, string> variables, object? notificationDto)
        {
            // Nested property names are matched ignoring case.
            var createdBy = GetNestedDisplayValue(notificationDto, "CreatedByUser");
            var reportedBy = GetNestedDisplayValue(notificationDto, "ReportedByUser");
            var initiatedBy = GetNestedDisplayValue(notificationDto, "InitiatedByUser");

            AddAliases(variables, createdBy, "CreatedBy", "createdBy");
            AddAliases(variables, reportedBy, "ReportedBy", "reportedBy");
            AddAliases(variables, initiatedBy, "InitiatedBy", "initiatedBy");

            // Generic person fallback so a template that just references {{ReportedBy}} still reads
            // sensibly when only one actor is populated.
            var anyPerson = FirstNonEmpty(createdBy, reportedBy, initiatedBy);
            // Each call fills only a blank entry, and only when some actor resolved; if just
            // ReportedByUser resolves, CreatedBy, createdBy, InitiatedBy and initiatedBy all get
            // that name while ReportedBy keeps its own.
            AddIfEmpty(variables, "CreatedBy", anyPerson);
            AddIfEmpty(variables, "createdBy", anyPerson);
            AddIfEmpty(variables, "ReportedBy", anyPerson);
            AddIfEmpty(variables, "reportedBy", anyPerson);
            AddIfEmpty(variables, "InitiatedBy", anyPerson);
            AddIfEmpty(variables, "initiatedBy", anyPerson);
        }

        // Guarantees every variable the template's Variables list declares has an entry: a
        // case-insensitive match already present supplies the value, otherwise it is left empty.
        private static void ApplyTemplateVariablePlaceholders(
            Dictionary<string, string> variables,
            NotificationTemplatesDbo? template)
        {
            if (string.IsNullOrWhiteSpace(template?.Variables))
            {
                return;
            }

            // Entries are trimmed and empty ones dropped, so " SiteName ;;status" yields
            // "SiteName" and "status".
            var declaredVariables = template.Variables.Split(
                VariableDelimiters,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var declaredVariable in declaredVariables)
            {
                // An exact key that is already present is left untouched, and a name declared
                // twice is handled only once.
                if (!variables.ContainsKey(declaredVariable))
                {
                    // The exact lookup inside TryGetValue cannot hit here, so this scans
                    // case-insensitively; "SITENAME" copies the first of "SiteName" or "siteName"
                    // that the scan meets, otherwise it gets an empty string.
                    variables[declaredVariable] = TryGetValue(variables, declaredVariable, out var existing)
                        ? existing
                        : string.Empty;
                }
            }
        }

        private static string? GetStateValue(Dictionary<string, string> sourceValues)
        {
            // "state" and project-prefixed "*_state" columns (e.g. "quality_state") are the
            // investigation state. They are checked first and win over a bare "status" column.
            var stateEntry = sourceValues.FirstOrDefault(value =>
                value.Key.Equals("state", StringComparison.OrdinalIgnoreCase)
                || value.Key.EndsWith("_state", StringComparison.OrdinalIgnoreCase));

            // FirstOrDefault yields a pair with a null key when nothing matches; only the first
            // matching entry is tried, so a blank state column falls to Status rather than to
            // another *_state column.
            if (!string.IsNullOrWhiteSpace(stateEntry.Key) && HasValue(stateEntry.Value))
            {
                return stateEntry.Value;
            }

            // The lookup ignores case, so a "status" column matches too.
            return GetSourceValue(sourceValues, "Status");
        }

        private static string? GetSourceValue(Dictionary<string, string> sourceValues, params string[] keys)
        {
            foreach (var key in keys)
            {
                // Blank values are skipped, so a later key in the list can still supply the
                // result.
                if (sourceValues.TryGetValue(key, out var value) && HasValue(value))
                {
                    return value;
                }
            }

            return null;
        }

        private static string? GetNestedDisplayValue(object? source, string propertyName)
        {
            var nested = GetPropertyValue(source, propertyName);
            // Candidates are tried in this order and the first non-blank one is returned as text;
            // a nested Site with a blank DisplayName and Name "Ward 3" yields "Ward 3".
            return nested == null
                ? null
                : FirstNonEmpty(
                    GetPropertyValue(nested, "DisplayName"),
                    GetPropertyValue(nested, "Name"),
                    GetPropertyValue(nested, "OrganisationName"),
                    GetPropertyValue(nested, "LocationName"),
                    GetPropertyValue(nested, "Title"),
                    GetPropertyValue(nested, "Uid"));
        }

        private static object? GetPropertyValue(object? source, string propertyName)
        {
            // Matches a public instance property ignoring case; a null source or an unknown name
            // yields null.
            return source?.GetType()
                .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)?
                .GetValue(source);
        }

        private static void AddAliases(Dictionary<string, string> variables, object? value, params string[] aliases)
        {
            var normalizedValue = NormalizeValue(value);
            foreach (var alias in aliases)
            {
                // Overwrites existing entries; a null value is stored as an empty string.
                variables[alias] = normalizedValue;
            }
        }

        private static void AddIfMissing(Dictionary<string, string> variables, string key, object? value)
        {
            // Keeps the first value written for a key; blank keys are dropped.
            if (string.IsNullOrWhiteSpace(key) || variables.ContainsKey(key))
            {
                return;
            }

            variables[key] = NormalizeValue(value);
        }

        private static void AddIfEmpty(Dictionary<string, string> variables, string key, object? value)
        {
            if (string.IsNullOrWhiteSpace(key) || !HasValue(value))
            {
                return;
            }

            // An existing non-blank entry wins; a missing or whitespace entry is replaced.
            if (variables.TryGetValue(key, out var existingValue) && HasValue(existingValue))
            {
                return;
            }

            variables[key] = NormalizeValue(value);
        }

        private static bool TryGetValue(Dictionary<string, string> variables, string key, out string value)
        {
            if (variables.TryGetValue(key, out var exactMatch))
            {
                value = exactMatch;
                return true;
            }

            // The default pair has a null key, so the return value tells a missing key apart from
            // a match whose value is empty.
            var caseInsensitiveMatch = variables.FirstOrDefault(variable => variable.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            value = caseInsensitiveMatch.Value;
            return !string.IsNullOrWhiteSpace(caseInsensitiveMatch.Key);
        }

        private static string NormalizeValue(object? value)
        {
            // Dates and numbers go through their parameterless ToString, so their text follows the
            // current culture.
            return value?.ToString() ?? string.Empty;
        }

        private static string? FirstNonEmpty(params object?[] values)
        {
            // Returns null when every candidate is null or blank; a non-string value counts as
            // present even if its text is empty.
            return values.FirstOrDefault(HasValue)?.ToString();
        }

        private static bool HasValue(object? value)
        {
            // Only strings can be blank; any other non-null value, including 0 or false, counts as
            // present.
            return value switch
            {
                null => false,
                string stringValue => !string.IsNullOrWhiteSpace(stringValue),
                _ => true
            };
        }

        private static bool IsScalarType(Type type)
        {
            // IsPrimitive covers bool, char and the built-in numeric types; any other struct, and
            // every class except string, is not read as a scalar.
            return type.IsPrimitive
                || type.IsEnum
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(DateTimeOffset)
                || type == typeof(Guid)
                || type == typeof(TimeSpan);
        }

        private static void AddSourceValue(Dictionary<string, string> values, string key, object? value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            var normalizedValue = NormalizeValue(value);
            // For each case-insensitive key the first non-blank value wins; a later alias replaces
            // only a blank one.
            if (!values.ContainsKey(key) || !HasValue(values[key]))
            {
                values[key] = normalizedValue;
            }
        }

        private static string ToCamelCase(string value)
        {
            // Only the first character changes: "SiteId" becomes "siteId" and "UID" becomes "uID".
            if (string.IsNullOrEmpty(value) || char.IsLower(value[0]))
            {
                return value;
            }

            return char.ToLowerInvariant(value[0]) + value[1..];
        }

        private static string ToPascalCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            var makeNextUpper = true;

            foreach (var character in value)
            {
                // Underscores, hyphens and spaces are dropped and capitalise the next character,
                // so "site_id" becomes "SiteId"; other characters keep their case, so "SITE_ID"
                // becomes "SITEID".
                if (character == '_' || character == '-' || character == ' ')
                {
                    makeNextUpper = true;
                    continue;
                }

                builder.Append(makeNextUpper ? char.ToUpperInvariant(character) : character);
                makeNextUpper = false;
            }

            return builder.ToString();
        }

        private static string ToSnakeCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                var character = value[i];
                // Every uppercase letter after the first gets an underscore before it:
                // "CategoryId" becomes "category_id", and "UID" becomes "u_i_d".
                if (char.IsUpper(character) && i > 0)
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(character));
            }

            return builder.ToString();
        }
    }
}
