using System.IO;
using System.Text.Json;

namespace Albatross.App.Comm;

/// <summary>
/// Presets de indicadores agregados a mano desde la UI ("Agregar puerto..."), guardados en la carpeta
/// de datos locales.
/// </summary>
public static class CustomIndicatorPresetStore
{
    private const string FileName = "indicadores-propios.json";

    public static List<IndicatorPreset> Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, FileName);
        if (!File.Exists(path)) return [];
        try
        {
            // Unlike the other stores this uses default options, so property names must match
            // exactly in case.
            return JsonSerializer.Deserialize<List<IndicatorPreset>>(File.ReadAllText(path)) ?? [];
        }
        catch (JsonException)
        {
            // Archivo editado a mano y mal formado: no rompe la app, arranca vacío como si no hubiera.
            return [];
        }
    }

    public static void Upsert(string baseDirectory, IndicatorPreset preset)
    {
        var all = Load(baseDirectory);
        // Ids are matched ignoring case, so "COM3" replaces "com3" rather than adding a duplicate.
        all.RemoveAll(p => string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
        // The replaced preset moves to the end of the list, so saved order reflects the latest
        // edit.
        all.Add(preset);
        // If the file was malformed, Load returned an empty list, so this write replaces every
        // earlier preset with only the new one.
        File.WriteAllText(Path.Combine(baseDirectory, FileName), JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }
}
