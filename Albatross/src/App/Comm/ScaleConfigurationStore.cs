using System.IO;
using System.Linq;
using System.Text.Json;

namespace Albatross.App.Comm;

/// <summary>
/// Persists the yard's scales in the given directory, as JSON.
/// </summary>
/// <remarks>
/// When the file is missing, empty or not valid JSON, a single default scale is returned
/// that uses the settings from <see cref="IndicatorConnectionSettingsStore"/>.
/// </remarks>
public static class ScaleConfigurationStore {

    /// <summary>
    /// The file holds a JSON array of ScaleDefinition; an empty array is treated like a missing
    /// file.
    /// </summary>
    private const string FileName = "balanzas.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Loads the registered scales, or one default scale when none are registered.</summary>
    public static IReadOnlyList<ScaleDefinition> Load(string baseDirectory) {
        var path = Path.Combine(baseDirectory, FileName);
        if (File.Exists(path)) {
            try {
                var fromDisk = JsonSerializer.Deserialize<List<ScaleDefinition>>(File.ReadAllText(path), JsonOptions);
                // A null result (a file containing just "null") or an empty list falls back to the
                // single default scale.
                if (fromDisk is { Count: > 0 }) {
                    return fromDisk;
                }
            } catch (JsonException) {
                // A file someone mangled by hand falls through to the default below rather than stopping the application at startup.
            }
        }
        // The default scale's id "1" matches what NextId returns for an empty list, so a first
        // saved scale list starts from the same numbering.
        return [
            new ScaleDefinition("1", "Balanza", ScaleRole.Ambas, IndicatorConnectionSettingsStore.Load(baseDirectory)),
        ];
    }

    /// <summary>
    /// Writes the registered scales' file.
    /// </summary>
    /// <exception cref="IOException">The file could not be written.</exception>
    /// <exception cref="UnauthorizedAccessException">The file could not be written.</exception>
    public static void Save(string baseDirectory, IReadOnlyList<ScaleDefinition> scales) {
        // Overwrites the whole file; an empty list saved here loads back as the default scale.
        File.WriteAllText(Path.Combine(baseDirectory, FileName), JsonSerializer.Serialize(scales, JsonOptions));
    }

    /// <summary>An id nothing registered uses yet: one more than the largest numeric id, written out as text.</summary>
    public static string NextId(IEnumerable<ScaleDefinition> scales) =>
        (scales.Select(s => int.TryParse(s.Id, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
}
