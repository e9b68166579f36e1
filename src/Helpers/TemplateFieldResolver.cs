/*
 * Builds a map from variable name to value for a list of fields, preferring a resolver and
 * otherwise reading the event's entity context.
 */
using TELMEVO.Notification.Orchestrator.Contracts;

namespace TELMEVO.Notification.Orchestrator.Helpers;

public static class TemplateFieldResolver
{
    /// <summary>
    /// Resolves each template variable specified in the template's variable-mapping configuration.
    /// Variables with a matching resolver use the resolver's value; the rest fall back to
    /// <paramref name="entityContext"/>.
    /// </summary>
    public static Dictionary<string, string> Resolve(
        IReadOnlyDictionary<string, Func<string>> resolvers,
        IEnumerable<string> fields,
        EntityContextDto entityContext)
    {
        var variableValues = new Dictionary<string, string>();

        foreach (var field in fields)
        {
            // The ternary binds looser than ??, so the result is the resolver value, else the
            // context value, else empty text. A null entityContext falls through to empty text,
            // and the resolver lookup follows the passed dictionary's comparer.
            variableValues[field] = resolvers.TryGetValue(field, out var resolve) ? resolve() : entityContext?.Get(field) ?? string.Empty;
        }

        return variableValues;
    }
}
