using System.IO;
using System.Text.Json;

namespace Albatross.App.Config;

/// <summary>
/// Sobrescrituras por término: clave estable del código → término que ve el usuario en pantalla y
/// que sale en los recibos/la etiqueta impresa. Te deja "primer pesaje" en vez de "Pesaje inicial",
/// o lo que necesites. Las claves son los chips de #filtro (nombre de campo) y los textos estáticos
/// etiquetados (<see cref="TextosUiClaves"/>); el store no valida contra una lista cerrada.
///
/// Como <see cref="CamposPesadaConfig"/>/<see cref="ReglasPesada"/>: un JSON en la carpeta de
/// configuración. Esta configuración solo cambia el rótulo con que se muestran los datos, nunca el dato.
/// </summary>
public sealed record TextosUi(Dictionary<string, string>? Terminos = null)
{
    /// <summary>
    /// Terminos is null here, so Resolver always returns the caller's default text.
    /// </summary>
    public static TextosUi Default { get; } = new();

    /// <summary>
    /// Término configurado para la clave, o <paramref name="porDefecto"/> si no hay sobrescritura
    /// para ella o el valor guardado está vacío.
    /// </summary>
    public string Resolver(string clave, string porDefecto) =>
        Terminos is not null && Terminos.TryGetValue(clave, out var t) && !string.IsNullOrWhiteSpace(t)
            ? t
            : porDefecto;
}

public static class TextosUiStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string PathFor(string baseDirectory) => Path.Combine(baseDirectory, "textos-ui.json");

    public static TextosUi Load(string baseDirectory)
    {
        var path = PathFor(baseDirectory);
        // Keys are not checked against TextosUiClaves; an unknown key is kept and simply never looked
        // up.
        if (!File.Exists(path)) return TextosUi.Default;
        try
        {
            return JsonSerializer.Deserialize<TextosUi>(File.ReadAllText(path), Options)
                   ?? TextosUi.Default;
        }
        catch (JsonException)
        {
            // A broken file silently restores every built-in label rather than stopping the app.
            return TextosUi.Default;
        }
    }

    public static void Save(string baseDirectory, TextosUi textos) =>
        File.WriteAllText(PathFor(baseDirectory), JsonSerializer.Serialize(textos, Options));
}
