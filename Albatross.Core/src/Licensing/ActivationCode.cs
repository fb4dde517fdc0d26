using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Albatross.Core.Licensing;

/// Código de activación: prefijo de marca + 12 caracteres tipeables (sin caracteres ambiguos como
/// 0/O, 1/I/L), en forma <c>ALB-XXXX-XXXX-XXXX</c>.
public static class ActivationCode
{
    public const string Prefijo = "ALB";
    /// <summary>
    /// The alphabet has 29 symbols, so 12 positions give 29^12 possible codes.
    /// </summary>
    private const string Alfabeto = "23456789ABCDEFGHJKMNPQRSTWXYZ"; // sin 0,1,I,L,O,U,V.
    private const int Bloques = 3;
    private const int LargoBloque = 4;

    /// <summary>
    /// RandomNumberGenerator gives uniform, cryptographic picks from the alphabet, so codes cannot
    /// be predicted from earlier ones.
    /// </summary>
    public static string Generar()
    {
        var sb = new StringBuilder(Prefijo);
        for (var i = 0; i < Bloques; i++)
        {
            sb.Append('-');
            for (var j = 0; j < LargoBloque; j++)
                sb.Append(Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)]);
        }
        return sb.ToString();
    }

    /// Normaliza la entrada del operador (mayúsculas, guiones). Devuelve null si no es un código válido.
    public static string? Normalizar(string? texto)
    {
        // Null, empty or blank input returns null and never throws.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var sb = new StringBuilder();
        foreach (var c in texto.ToUpperInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        var cuerpo = sb.ToString();
        // The prefix is optional on input: "ALB" plus 12 characters and the bare 12 characters
        // both normalize to the same code.
        if (cuerpo.StartsWith(Prefijo, StringComparison.Ordinal)) cuerpo = cuerpo.Substring(Prefijo.Length);
        // Any character outside the alphabet, such as 0, O, 1 or I, rejects the code; no lookalike
        // substitution is done.
        if (cuerpo.Length != Bloques * LargoBloque || cuerpo.Any(c => !Alfabeto.Contains(c))) return null;
        var salida = new StringBuilder(Prefijo);
        for (var i = 0; i < Bloques; i++)
            salida.Append('-').Append(cuerpo, i * LargoBloque, LargoBloque);
        return salida.ToString();
    }
}
