using System.Security.Cryptography;
using System.Text.Json;

namespace Albatross.Core.Licensing;

/// <summary>Serializa/deserializa el payload del manifiesto de actualizaciones (JSON camelCase, sin indentar). Lanza FormatException con payload nulo.</summary>
public static class ManifestFormat
{
    /// <summary>
    /// These options must stay fixed, because the signature covers the serialized bytes exactly as
    /// produced here.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static byte[] SerializePayload(VersionManifest manifiesto) =>
        JsonSerializer.SerializeToUtf8Bytes(manifiesto, PayloadJson);

    public static VersionManifest DeserializePayload(byte[] payload) =>
        JsonSerializer.Deserialize<VersionManifest>(payload, PayloadJson)
            ?? throw new FormatException("Manifiesto sin datos.");
}

/// <summary>
/// Firma el manifiesto de actualizaciones usando el mismo envelope PEM que las licencias (<see cref="LicenseFormat"/>),
/// con una clave privada ECDSA P-256. La verificación la hace <see cref="ManifestVerifier"/>.
/// </summary>
public static class ManifestSigner
{
    /// <summary>Firma con una clave ECDSA P-256 ya cargada.</summary>
    public static string Sign(VersionManifest manifiesto, ECDsa privateKey)
    {
        var payload = ManifestFormat.SerializePayload(manifiesto);
        var sig = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        // Manifests reuse the license envelope. A signed license and a manifest differ only in how
        // their payload is parsed, so the same key signs both.
        return LicenseFormat.WriteEnvelope(payload, sig);
    }

    /// <summary>Firma con la clave privada en formato PKCS#8 codificada en base64.</summary>
    public static string Sign(VersionManifest manifiesto, string privateKeyPkcs8Base64)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Sign(manifiesto, ecdsa);
    }
}

/// <summary>
/// Verifica un manifiesto firmado contra la clave pública. Envelope inválido, firma adulterada o
/// JSON corrupto devuelven <c>null</c>.
/// </summary>
public static class ManifestVerifier
{
    /// <summary>
    /// Verifica el envelope y, si la firma es válida, devuelve el manifiesto deserializado; si el envelope es
    /// inválido, la firma adulterada o el JSON corrupto devuelve <c>null</c>.
    /// </summary>
    public static VersionManifest? Verify(string texto, ECDsa publica)
    {
        // Every failure returns null, so callers cannot tell a tampered manifest from a corrupt
        // one.
        if (!LicenseFormat.TryReadEnvelope(texto, out var payload, out var firma)) return null;
        bool firmaValida;
        try { firmaValida = publica.VerifyData(payload, firma, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return null; }
        if (!firmaValida) return null;
        try { return ManifestFormat.DeserializePayload(payload); }
        catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
    }

    /// <summary>Versión conveniente a partir de la clave pública en formato SubjectPublicKeyInfo codificada en base64.</summary>
    public static VersionManifest? Verify(string texto, string spkiBase64)
    {
        // The key is disposed when this call ends; the overload that takes an ECDsa leaves
        // disposal to the caller.
        using var publica = ECDsa.Create();
        publica.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return Verify(texto, publica);
    }
}
