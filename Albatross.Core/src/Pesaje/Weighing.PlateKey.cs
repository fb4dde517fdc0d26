namespace Albatross.Core.Pesaje;

public sealed partial class Weighing
{
    /// <summary>
    /// Clave de búsqueda de una patente: solo letras y dígitos, en mayúsculas, así "ab 123-cd" y
    /// "AB123CD" dan la misma clave. Null si no queda nada.
    /// </summary>
    public static string? NormalizePlateKey(string? plate)
    {
        if (string.IsNullOrWhiteSpace(plate)) return null;
        var key = new string(plate.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return key.Length == 0 ? null : key;
    }
}
