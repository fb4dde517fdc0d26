using System.Security.Cryptography;
using System.Text.Json;

namespace Albatross.Core.Licensing;

/// <summary>
/// Verifica licencias de Albatross: comprueba la firma ECDSA P-256 con SHA‑256 usando la clave PÚBLICA que
/// va embebida en el instalador, deserializa los datos y valida que el equipo coincida (y que la fecha de hoy
/// no pase el vencimiento). La verificación es 100% offline — sin consultar red ni leer archivos del disco
/// en esta clase. La firma/serialización la delega en <see cref="LicenseFormat"/>.
/// </summary>
public sealed class LicenseVerifier : IDisposable
{
    private readonly ECDsa _publicKey;

    /// <summary>
    /// The verifier takes ownership of the key and disposes it in Dispose.
    /// </summary>
    public LicenseVerifier(ECDsa publicKey) => _publicKey = publicKey;

    /// <summary>Crea un verificador a partir de la clave pública en formato SubjectPublicKeyInfo codificada en base64.</summary>
    public static LicenseVerifier FromPublicKeyBase64(string spkiBase64)
    {
        // This key is not disposed here; it belongs to the returned verifier.
        var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return new LicenseVerifier(ecdsa);
    }

    /// <summary>
    /// Verifica la licencia completa: firma, código de equipo (comparado case-insensitive) y vencimiento
    /// relativo a <paramref name="hoy"/>. La licencia NO vencida pero cercana al vencimiento devuelve igualmente
    /// <see cref="LicenseCheckResult.Valida"/>.
    /// </summary>
    public LicenseCheck Verify(string licenseText, string codigoEquipoActual, DateOnly hoy)
    {
        // An unreadable envelope, a rejected key or signature, and bad JSON all map to Malformada.
        // Only a real signature mismatch gives FirmaInvalida.
        if (!LicenseFormat.TryReadEnvelope(licenseText, out var payload, out var signature))
            return new LicenseCheck(LicenseCheckResult.Malformada, null);
        bool firmaValida;
        try { firmaValida = _publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return new LicenseCheck(LicenseCheckResult.Malformada, null); }
        if (!firmaValida) return new LicenseCheck(LicenseCheckResult.FirmaInvalida, null);

        LicenseData data;
        // Deserialization happens only after the signature check, so unsigned content is never
        // parsed.
        try { data = LicenseFormat.DeserializePayload(payload); }
        catch (Exception ex) when (ex is JsonException or FormatException) { return new LicenseCheck(LicenseCheckResult.Malformada, null); }

        // The machine code is compared as signed, with no trimming. The issuer trims before
        // signing, so a caller passing spaces gets OtroEquipo.
        if (!string.Equals(data.CodigoEquipo, codigoEquipoActual, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseCheckResult.OtroEquipo, data);
        // The expiry day itself is still valid. A null Vencimiento never expires.
        if (data.Vencimiento is { } v && hoy > v) return new LicenseCheck(LicenseCheckResult.Vencida, data);

        return new LicenseCheck(LicenseCheckResult.Valida, data);
    }

    public void Dispose() => _publicKey.Dispose();
}
