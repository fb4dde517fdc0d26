using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Albatross.Core.Users;

/// <summary>
/// Reseteo de la contraseña del equipo, con autorización del desarrollador: código firmado con la llave privada del
/// desarrollador; el instalador trae la llave pública y comprueba que el código sea de ese equipo, no esté vencido y de esta familia.
/// Mismo principio y mismas llaves que <see cref="Licensing.AdminActivation"/> pero con su propio algoritmo, para que un código de
/// recuperación y uno de activación no sirvan por intercambio.
/// </summary>
public static class AdminRecovery
{
    /// <summary>Algoritmo del código de recuperación.</summary>
    public const string Algorithm = "ES256-RESET-ADMIN";

    /// <summary>Genera el texto del código con la llave privada del desarrollador en formato PKCS#8 (base64). Solo lo usa la herramienta del desarrollador.</summary>
    public static string Firmar(AdminRecoveryToken token, string privateKeyPkcs8Base64)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Firmar(token, ec);
    }

    /// <summary>Genera el texto del código con la llave privada del desarrollador.</summary>
    public static string Firmar(AdminRecoveryToken token, ECDsa privateKey)
    {
        byte[] payload = SerializarPayload(token);
        byte[] sig = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        var env = new Envelope(
            Alg: Algorithm,
            Datos: Convert.ToBase64String(payload),
            Firma: Convert.ToBase64String(sig));
        return JsonSerializer.Serialize(env, Json);
    }

    /// <summary>Comprueba un código. <paramref name="publicKeyBase64"/> es la pública en SubjectPublicKeyInfo (base64), la de siempre.</summary>
    public static AdminRecoveryCheck Verificar(string texto, string codigoEquipoActual, DateOnly hoy, string publicKeyBase64)
    {
        // A public key that cannot be imported is reported as Malformado, the same result as a
        // damaged code.
        using var ec = ECDsa.Create();
        try { ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _); }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new AdminRecoveryCheck(AdminRecoveryResult.Malformado);
        }
        return Verificar(texto, codigoEquipoActual, hoy, ec);
    }

    /// <summary>Comprueba un código contra la llave pública.</summary>
    public static AdminRecoveryCheck Verificar(string texto, string codigoEquipoActual, DateOnly hoy, ECDsa publicKey)
    {
        Envelope? env;
        try { env = JsonSerializer.Deserialize<Envelope>(texto, Json); }
        catch (JsonException) { return new AdminRecoveryCheck(AdminRecoveryResult.Malformado); }

        // The Alg check is what keeps activation codes, signed with the same keys under another
        // algorithm name, from passing as recovery codes. Missing fields count as malformed, not
        // as a bad signature.
        if (env is null || env.Alg != Algorithm || env.Datos is null || env.Firma is null)
            return new AdminRecoveryCheck(AdminRecoveryResult.Malformado);

        byte[] payload, firma;
        try
        {
            payload = Convert.FromBase64String(env.Datos);
            firma = Convert.FromBase64String(env.Firma);
        }
        catch (FormatException) { return new AdminRecoveryCheck(AdminRecoveryResult.Malformado); }

        bool firmaOk;
        // The signature covers the exact decoded payload bytes, so the payload is parsed only
        // after it verifies. A signature that cannot be processed at all is treated as malformed.
        try { firmaOk = publicKey.VerifyData(payload, firma, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return new AdminRecoveryCheck(AdminRecoveryResult.Malformado); }
        // FirmaInvalida is returned only for a well-formed code whose signature does not match
        // this key.
        if (!firmaOk) return new AdminRecoveryCheck(AdminRecoveryResult.FirmaInvalida);

        AdminRecoveryToken token;
        try { token = DeserializarPayload(payload); }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return new AdminRecoveryCheck(AdminRecoveryResult.Malformado);
        }

        // The machine code is compared case-insensitively. The token is returned with the
        // rejection so the caller can show which machine the code was issued for.
        if (!string.Equals(token.CodigoEquipo, codigoEquipoActual, StringComparison.OrdinalIgnoreCase))
            return new AdminRecoveryCheck(AdminRecoveryResult.OtroEquipo, token);

        // El reseteo vale hasta su fecha inclusive; después no.
        if (hoy > token.Vence)
            return new AdminRecoveryCheck(AdminRecoveryResult.Vencido, token);

        return new AdminRecoveryCheck(AdminRecoveryResult.Valido, token);
    }

    /// <summary>
    /// Signing and verification share these options. The signed bytes are the serialized payload,
    /// so a change here alters what gets signed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private static byte[] SerializarPayload(AdminRecoveryToken token)
    {
        // The payload is the trimmed machine code plus the expiry as an invariant yyyy-MM-dd
        // string. Changing this shape makes codes from the developer tool and from this check
        // disagree.
        var payload = new Payload(token.CodigoEquipo.Trim(), token.Vence.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return JsonSerializer.SerializeToUtf8Bytes(payload, Json);
    }

    private static AdminRecoveryToken DeserializarPayload(byte[] payload)
    {
        var p = JsonSerializer.Deserialize<Payload>(payload, Json)
                ?? throw new FormatException("Código de reseteo sin datos.");
        // A blank machine code, or a date not exactly in yyyy-MM-dd, throws FormatException, which
        // the caller maps to Malformado.
        if (string.IsNullOrWhiteSpace(p.Equipo)
            || !DateOnly.TryParseExact(p.Vence, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var vence))
        {
            throw new FormatException("Código de reseteo sin datos.");
        }
        return new AdminRecoveryToken(p.Equipo, vence);
    }

    private sealed record Envelope(string Alg, string Datos, string Firma);

    private sealed record Payload(string Equipo, string Vence);
}
