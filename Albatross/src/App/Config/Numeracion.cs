using System.IO;
using System.Text.Json;

namespace Albatross.App.Config;

/// <summary>
/// Formato para el número visible de una #pesada sin código propio.
/// Un ticket con código propio (balanza, manual) no se reformatea: su código real se mantiene.
/// </summary>
public sealed record Numeracion(string Prefijo = "", int Digitos = 0)
{
    public static Numeracion Default { get; } = new("", 0);

    /// <summary>
    /// Example: Prefijo "T-", Digitos 5, numero 42 gives "T-00042"; a null number gives an empty
    /// string.
    /// </summary>
    public string Formatear(long? numero)
    {
        if (numero is not { } n) return "";
        // PadLeft only pads, never truncates: 123456 with Digitos 5 stays "123456". Zero or
        // negative Digitos means no padding.
        var digitos = Digitos > 0 ? n.ToString().PadLeft(Digitos, '0') : n.ToString();
        return $"{Prefijo}{digitos}";
    }
}

public static class NumeracionStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string PathFor(string baseDirectory) => Path.Combine(baseDirectory, "numeracion.json");

    public static Numeracion Load(string baseDirectory)
    {
        var path = PathFor(baseDirectory);
        // Without a file the number is shown bare, with no prefix and no padding.
        if (!File.Exists(path)) return Numeracion.Default;
        try
        {
            return JsonSerializer.Deserialize<Numeracion>(File.ReadAllText(path), Options) ?? Numeracion.Default;
        }
        catch (JsonException)
        {
            return Numeracion.Default;
        }
    }

    public static void Save(string baseDirectory, Numeracion numeracion) =>
        File.WriteAllText(PathFor(baseDirectory), JsonSerializer.Serialize(numeracion, Options));
}
