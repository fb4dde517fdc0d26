using System.Security.Cryptography;
using System.Text.Json;

namespace Albatross.Core.Licensing;

/// <summary>
/// Sha256 and TamanoBytes are the stated values for the file at Ruta; this class only carries them.
/// </summary>
public sealed record ArchivoManifiesto(string Ruta, string Sha256, long TamanoBytes);

public sealed record ManifiestoArchivos(string Version, IReadOnlyList<ArchivoManifiesto> Archivos);

/// <summary>Serializa/deserializa el payload del manifiesto de archivos con las mismas opciones JSON que <see cref="ManifestFormat"/>. Lanza FormatException con payload nulo.</summary>
public static class ManifiestoArchivosFormat
{
    /// <summary>
    /// These are kept identical to ManifestFormat so both manifests serialize the same way.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static byte[] SerializePayload(ManifiestoArchivos manifiesto) =>
        JsonSerializer.SerializeToUtf8Bytes(manifiesto, PayloadJson);

    public static ManifiestoArchivos DeserializePayload(byte[] payload) =>
        JsonSerializer.Deserialize<ManifiestoArchivos>(payload, PayloadJson)
            ?? throw new FormatException("Manifiesto de archivos sin datos.");
}

/// <summary>Firma el manifiesto usando el mismo envelope PEM que las licencias/manifiestos (<see cref="LicenseFormat"/>) con una clave privada ECDSA P-256.</summary>
public static class ManifiestoArchivosSigner
{
    public static string Sign(ManifiestoArchivos manifiesto, ECDsa privateKey)
    {
        var payload = ManifiestoArchivosFormat.SerializePayload(manifiesto);
        var sig = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return LicenseFormat.WriteEnvelope(payload, sig);
    }
}

/// <summary>Verifica el manifiesto de archivos firmado contra la clave pública.</summary>
public static class ManifiestoArchivosVerifier
{
    public static ManifiestoArchivos? Verify(string texto, ECDsa publica)
    {
        // This is the same order as the other verifiers: envelope, then signature, then parse,
        // with null on any failure.
        if (!LicenseFormat.TryReadEnvelope(texto, out var payload, out var firma)) return null;
        bool firmaValida;
        try { firmaValida = publica.VerifyData(payload, firma, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return null; }
        if (!firmaValida) return null;
        try { return ManifiestoArchivosFormat.DeserializePayload(payload); }
        catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
    }

    public static ManifiestoArchivos? Verify(string texto, string spkiBase64)
    {
        using var publica = ECDsa.Create();
        // An invalid base64 string or SPKI here throws instead of returning null.
        publica.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return Verify(texto, publica);
    }
}
