/*
 * Fills "{{ name }}" placeholders in ticket templates from a dictionary. Render replaces every
 * match with its value, or with an empty string when the name is missing. FindUnknownPlaceholders
 * lists those missing names. Both use the same regex, so they agree on what counts as a
 * placeholder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Albatross.Core.Tickets;

public static partial class TicketTemplateEngine
{
    public static string Render(string template, IReadOnlyDictionary<string, string> values)
    {
        System.ArgumentNullException.ThrowIfNull(template);
        System.ArgumentNullException.ThrowIfNull(values);
        return PlaceholderRegex().Replace(
            template,
            match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : string.Empty);
    }

    // Placeholders del template sin valor conocido (Render los dejaría vacíos en el ticket),
    // sin repetir, en el orden en que aparecen.
    public static IReadOnlyList<string> FindUnknownPlaceholders(string template, IReadOnlyDictionary<string, string> values)
    {
        return
        [
            .. PlaceholderRegex().Matches(template)
                .Select(m => m.Groups[1].Value)
                .Distinct()
                .Where(name => !values.ContainsKey(name))
        ];
    }

    /// <summary>
    /// Names may use ASCII letters, digits, underscore and the À–ÿ range, with optional whitespace
    /// inside the braces. "{{ Cliente_Nombre }}" looks up "Cliente_Nombre".
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-zÀ-ÿ0-9_]+)\s*\}\}")]
    private static partial Regex PlaceholderRegex();
}
