/*
 * Substitutes {{name}} tokens in template text with values from a variable map, matching token
 * names case-insensitively.
 */
namespace TELMEVO.Notification.Orchestrator.Services
{
    public static class TemplateTextRenderer
    {
        public static string Replace(string? text, IDictionary<string, string>? variables)
        {
            if (string.IsNullOrWhiteSpace(text) || variables == null || variables.Count == 0)
            {
                return text ?? string.Empty;
            }

            var result = text;
            foreach (var (key, value) in variables)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // Replacement runs key by key on the running result; when keys differ only in
                // case, the first one enumerated replaces every casing of its token.
                result = result.Replace(
                    "{{" + key + "}}",
                    value ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
            }

            return result;
        }
    }
}
