using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.App.Config;

/// <summary>
/// Unidad en que se muestra al usuario el peso de cada #pesada (y en los informes).
/// El cálculo se hace siempre en kg: esto es solo la unidad del dato que se muestra/exporta.
/// </summary>
public enum UnidadPrimaria
{
    Kg,
    Tonelada,

    /// <summary>
    /// Metros cúbicos: se convierten a/de toneladas con <see cref="ReglasPesada.DensidadTnM3"/>,
    /// que es un dato físico del material.
    /// </summary>
    MetroCubico,
}

/// <summary>
/// Regla global para las #pesadas de los tickets SIN precio acordado específico. El precio acordado
/// por cliente + material (maestro) y el precio manual del operador son independientes de esto.
/// Todo es configurable: la unidad de visualización y el modo por defecto.
/// </summary>
public sealed record ReglasPesada(
    UnidadPrimaria Unidad = UnidadPrimaria.Kg,
    ModoPesadaPorDefecto ModoPorDefecto = ModoPesadaPorDefecto.Simple,
    int Decimales = 2,
    decimal? DensidadTnM3 = null)
{
    public static ReglasPesada Default { get; } = new();

    /// <summary>Abreviatura de la unidad primaria, para las columnas y el resumen.</summary>
    public string UnidadAbreviadaDisplay => Unidad switch
    {
        UnidadPrimaria.Tonelada => "tn",
        UnidadPrimaria.MetroCubico => "m³",
        _ => "kg",
    };

    /// <summary>Metros cúbicos equivalentes a una cantidad de toneladas, o null si no hay densidad configurada.</summary>
    public decimal? ToneladasAM3(decimal toneladas)
    {
        // A null, zero or negative density gives null instead of dividing by zero or returning a
        // meaningless volume.
        if (DensidadTnM3 is not { } d || d <= 0) return null;
        // Example: 10 tn at a density of 2.5 tn/m³ gives 4 m³.
        return toneladas / d;
    }

    /// <summary>Toneladas equivalentes a unos metros cúbicos, o null si no hay densidad.</summary>
    public decimal? M3AToneladas(decimal metrosCubicos)
    {
        // Same guard as ToneladasAM3, so the two conversions always agree on when a density counts
        // as configured.
        if (DensidadTnM3 is not { } d || d <= 0) return null;
        // Example: 4 m³ at 2.5 tn/m³ gives 10 tn.
        return metrosCubicos * d;
    }
}

public static class ReglasPesadaStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string PathFor(string baseDirectory) => Path.Combine(baseDirectory, "reglas-pesada.json");

    public static ReglasPesada Load(string baseDirectory)
    {
        var path = PathFor(baseDirectory);
        if (!File.Exists(path)) return ReglasPesada.Default;
        try
        {
            // A file that fails to parse falls back to kg, Simple mode and 2 decimals, but an enum
            // name it does not recognise also raises JsonException and discards the whole file.
            return JsonSerializer.Deserialize<ReglasPesada>(File.ReadAllText(path), Options) ?? ReglasPesada.Default;
        }
        catch (JsonException)
        {
            return ReglasPesada.Default;
        }
    }

    public static void Save(string baseDirectory, ReglasPesada reglas) =>
        File.WriteAllText(PathFor(baseDirectory), JsonSerializer.Serialize(reglas, Options));
}
