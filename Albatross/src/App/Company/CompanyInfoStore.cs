using System.IO;
using System.Text.Json;
using Albatross.Core.Tickets;

namespace Albatross.App.Company;

/// <summary>
/// Lee/escribe <c>company.json</c> en la carpeta de configuración (la misma que el resto de los JSON
/// de este escritorio) — editable por el operador desde Ajustes, sin tocar código. Si el archivo no
/// existe o está mal formado devuelve los campos vacíos.
/// </summary>
public static class CompanyInfoStore
{
    private const string FileName = "company.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static CompanyInfo Load(string settingsDirectory)
    {
        var path = Path.Combine(settingsDirectory, FileName);
        // A missing file is not an error: it gives CompanyInfo.Empty, the same as a file with bad
        // JSON.
        if (!File.Exists(path)) return CompanyInfo.Empty;
        try
        {
            return JsonSerializer.Deserialize<CompanyInfo>(File.ReadAllText(path), JsonOptions)
                   ?? CompanyInfo.Empty;
        }
        catch (JsonException)
        {
            return CompanyInfo.Empty;
        }
    }

    /// <summary>
    /// The settings directory must already exist; unlike CompanyLogo.Install this does not create
    /// it.
    /// </summary>
    public static void Save(string settingsDirectory, CompanyInfo info) =>
        File.WriteAllText(Path.Combine(settingsDirectory, FileName), JsonSerializer.Serialize(info, JsonOptions));
}
