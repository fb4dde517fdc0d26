using System.IO;
using System.Text.Json;

namespace Albatross.App.Config;

/// <summary>
/// Qué campos de una #pesada se ocultan en la consola, el recibo impreso y el PDF.
/// Es solo presentación: nunca se pierde el dato, igual se guarda en la BD.
/// </summary>
public sealed record CamposPesadaConfig(IReadOnlyList<string> Ocultos)
{
    /// <summary>
    /// Shared default instance with no hidden fields; records are immutable, so every caller can
    /// reuse it.
    /// </summary>
    public static CamposPesadaConfig Default { get; } = new();

    public CamposPesadaConfig() : this([]) { }

    /// <summary>
    /// Exact, case-sensitive match: a key stored with different casing does not hide the field.
    /// </summary>
    public bool EstaOculto(string clave) => Ocultos.Contains(clave);
}

public static class CamposPesadaStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string PathFor(string baseDirectory) => Path.Combine(baseDirectory, "campos-pesada.json");

    public static CamposPesadaConfig Load(string baseDirectory)
    {
        var path = PathFor(baseDirectory);
        // A missing or malformed file means nothing is hidden; read errors other than bad JSON
        // still propagate.
        if (!File.Exists(path)) return CamposPesadaConfig.Default;
        try
        {
            return JsonSerializer.Deserialize<CamposPesadaConfig>(File.ReadAllText(path), Options)
                   ?? CamposPesadaConfig.Default;
        }
        catch (JsonException)
        {
            return CamposPesadaConfig.Default;
        }
    }

    /// <summary>
    /// Overwrites the whole file in one write; no merge with what is already on disk.
    /// </summary>
    public static void Save(string baseDirectory, CamposPesadaConfig config) =>
        File.WriteAllText(PathFor(baseDirectory), JsonSerializer.Serialize(config, Options));
}
