/*
 * Reads and writes the station's print settings as indented JSON in a fixed file inside the given
 * directory. Load returns a default PrinterSettings when the file is missing, holds JSON null or
 * fails to parse. Save overwrites the whole file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.App.Printing;

/// <summary>
/// Persiste la configuración de impresión en <c>impresora.json</c>. Un archivo
/// ausente o ilegible devuelve los valores por defecto.
/// </summary>
public static class PrinterSettingsStore
{
    private const string FileName = "impresora.json";

    /// <summary>
    /// Load and Save share these options. The enum converter stores TicketFormat by name, for
    /// example "Texto", instead of as a number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static PrinterSettings Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, FileName);
        if (!File.Exists(path))
        {
            return new PrinterSettings();
        }

        try
        {
            // Deserialize yields null for a file containing the literal null, and the ?? turns
            // that into defaults.
            return JsonSerializer.Deserialize<PrinterSettings>(File.ReadAllText(path), JsonOptions)
                   ?? new PrinterSettings();
        }
        catch (JsonException)
        {
            return new PrinterSettings();
        }
    }

    public static void Save(string baseDirectory, PrinterSettings settings)
    {
        File.WriteAllText(Path.Combine(baseDirectory, FileName),
            JsonSerializer.Serialize(settings, JsonOptions));
    }
}
