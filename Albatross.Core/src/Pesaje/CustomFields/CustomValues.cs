using System.Text.Json;

namespace Albatross.Core.Pesaje.CustomFields;

/// <summary>
/// The CustomData / CatalogData JSON: a flat object of key → text.
/// </summary>
public static class CustomValues
{
    /// <summary>Null, blank or unreadable JSON gives an empty map (fail-open).</summary>
    public static IReadOnlyDictionary<string, string> Parse(string? json)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return values;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return values;
            foreach (var property in doc.RootElement.EnumerateObject())
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
        }
        catch (JsonException)
        {
            values.Clear();
        }
        return values;
    }

    /// <summary>Only non-blank values are written; "" when none is left.</summary>
    public static string Serialize(IReadOnlyDictionary<string, string> values)
    {
        var kept = values.Where(v => !string.IsNullOrWhiteSpace(v.Value)).ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);
        return kept.Count == 0 ? "" : JsonSerializer.Serialize(kept);
    }
}
