using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.Core.Licensing;

/// Forma canónica de la licencia. Se firma en ES256 sobre estos bytes exactos.
/// Mantener `ToBytes` byte-estable entre versiones: si cambiás el orden de las propiedades
/// o el formato, las licencias ya emitidas dejan de verificar.
public static class LicenseFormat
{
    /// <summary>
    /// TryReadEnvelope rejects any envelope whose "alg" is not exactly this string.
    /// </summary>
    public const string Algorithm = "ES256";

    /// <summary>
    /// The payload must stay compact. WriteIndented only affects the envelope, which is not signed.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new() { WriteIndented = false };
    private static readonly JsonSerializerOptions EnvelopeJson = new() { WriteIndented = true };

    /// <summary>
    /// The bytes follow the order of the LicenseData record parameters and their names, so
    /// reordering or renaming them changes what gets signed.
    /// </summary>
    public static byte[] SerializePayload(LicenseData data)
        => JsonSerializer.SerializeToUtf8Bytes(data, PayloadJson);

    public static LicenseData DeserializePayload(byte[] payload)
        => JsonSerializer.Deserialize<LicenseData>(payload, PayloadJson)
           ?? throw new FormatException("Licencia sin datos.");

    public static string WriteEnvelope(byte[] payload, byte[] signature)
        => JsonSerializer.Serialize(new Envelope(Algorithm, Convert.ToBase64String(payload), Convert.ToBase64String(signature)), EnvelopeJson);

    /// Devuelve false si el texto no es un envelope reconocible (cualquier excepción de formato). Nunca lanza.
    public static bool TryReadEnvelope(string text, out byte[] payload, out byte[] signature)
    {
        payload = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        try
        {
            // PayloadJson has default, case-sensitive names, so the envelope keys must be
            // lowercase exactly as written by JsonPropertyName.
            var env = JsonSerializer.Deserialize<Envelope>(text, PayloadJson);
            // Null fields are checked because deserialization can leave non-nullable record
            // properties null when keys are missing.
            if (env == null || env.Alg != Algorithm || env.Datos == null || env.Firma == null) return false;
            payload = Convert.FromBase64String(env.Datos);
            signature = Convert.FromBase64String(env.Firma);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return false;
        }
    }

    private sealed record Envelope(
        [property: JsonPropertyName("alg")] string Alg,
        [property: JsonPropertyName("datos")] string Datos,
        [property: JsonPropertyName("firma")] string Firma);
}
