using System.Security.Cryptography;

namespace Albatross.Core.Licensing;

/// <summary>
/// Fabrica licencias: arma el sobre firmado con ECDSA P-256 y SHA‑256, con el mismo formato que verifica el instalador.
/// </summary>
public static class LicenseSigner
{
    /// <summary>Firma con una clave ECDSA P-256 ya cargada.</summary>
    public static string Sign(LicenseData data, ECDsa privateKey)
    {
        var payload = LicenseFormat.SerializePayload(data);
        // The signature covers the exact payload bytes, so the verifier must check those bytes
        // before deserializing them.
        var sig = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return LicenseFormat.WriteEnvelope(payload, sig);
    }

    /// <summary>Firma con la clave privada en formato PKCS#8 codificada en base64.</summary>
    public static string Sign(LicenseData data, string privateKeyPkcs8Base64)
    {
        using var ecdsa = ECDsa.Create();
        // Any PKCS#8 EC key is imported without a check that the curve is P-256.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Sign(data, ecdsa);
    }
}
