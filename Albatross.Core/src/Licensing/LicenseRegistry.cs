using System.Text.Json;

namespace Albatross.Core.Licensing;

/// <summary>
/// Registro INTERNO de licencias + gestión del par de claves P-256 (uso interno, no del
/// instalador de los clientes). Guarda en una carpeta: el par de claves (privada/pública), el registro de
/// licencias emitidas, y los archivos de licencia ya firmados — uno por cliente.
///
/// Estructura:
///   clave-privada.b64   — PKCS#8 base64 (CONFIDENCIAL — no compartir, no va al instalador)
///   clave-publica.b64   — SPKI base64 (la embebe el instalador; no confidencial)
///   licencias.json       — registro de licencias emitidas (CONFIDENCIAL)
///   lic/{SOS}.lic        — la licencia firmada a enviarle al cliente
///
/// El motor de firma es <see cref="LicenseSigner"/>.
/// </summary>
public sealed class LicenseRegistry
{
    /// <summary>
    /// The private key stays with the issuer and never goes to the installer; every .lic and every
    /// admin-reset code is signed with it.
    /// </summary>
    private const string PrivateKeyFile = "clave-privada.b64";
    private const string PublicKeyFile = "clave-publica.b64";
    private const string RegistryFile = "licencias.json";
    private const string LicenseSubfolder = "lic";
    private readonly string _folder;

    /// <summary>
    /// The folder is not created here; EnsureKeys, Guardar and Emitir create it when they first
    /// write.
    /// </summary>
    public LicenseRegistry(string dataFolder) => _folder = dataFolder;

    /// <summary>¿Ya se generó el par de claves en esta carpeta?</summary>
    public bool TieneClaves => File.Exists(Path.Combine(_folder, PrivateKeyFile));

    /// <summary>Clave pública base64 (SPKI) — la que el instalador embebe como <c>publicKeyBase64</c>. Null si no hay claves.</summary>
    public string? PublicKeyBase64 => File.Exists(Path.Combine(_folder, PublicKeyFile))
        ? File.ReadAllText(Path.Combine(_folder, PublicKeyFile)).Trim()
        : null;

    /// <summary>Si no existe el par de claves, lo genera (curva P-256) y lo guarda. Devuelve la clave pública base64 (para pegarla en el instalador).</summary>
    public string EnsureKeys()
    {
        // The pair is only generated when the private key file is missing. A present private key
        // with a missing public file makes the final read throw.
        Directory.CreateDirectory(_folder);
        var privPath = Path.Combine(_folder, PrivateKeyFile);
        var pubPath = Path.Combine(_folder, PublicKeyFile);
        if (!File.Exists(privPath))
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            // The private key is written before the public one. If the process stops between the
            // two writes, the next call skips generation and fails reading the public file.
            File.WriteAllText(privPath, Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
            File.WriteAllText(pubPath, Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
        }
        // Calling this again returns the stored public key, so the installer's embedded key stays
        // valid across runs.
        return File.ReadAllText(pubPath).Trim();
    }

    /// <summary>Lee el registro de licencias emitidas (vacío si no existe).</summary>
    public List<LicenseRecord> Cargar()
    {
        var path = Path.Combine(_folder, RegistryFile);
        if (!File.Exists(path)) return new List<LicenseRecord>();
        try
        {
            // A literal "null" file deserializes to null and yields an empty list, the same as a
            // missing file.
            return JsonSerializer.Deserialize<List<LicenseRecord>>(File.ReadAllText(path), Json) ?? new List<LicenseRecord>();
        }
        catch (JsonException)
        {
            // A corrupt registry reads as empty. The next Guardar then overwrites it with only the
            // records passed in, losing the old entries.
            return new List<LicenseRecord>();
        }
    }

    /// <summary>Guarda el registro de licencias emitidas.</summary>
    public void Guardar(IEnumerable<LicenseRecord> registros)
    {
        Directory.CreateDirectory(_folder);
        // This replaces the whole file; records not in registros are dropped.
        File.WriteAllText(Path.Combine(_folder, RegistryFile), JsonSerializer.Serialize(registros, Json));
    }

    /// <summary>Prefijo del número de licencia (LIC-BB-XXXXX).</summary>
    public const string PrefijoNumero = "LIC-BB-";

    /// <summary>
    /// Próximo número correlativo de la serie LIC-BB-XXXXX: el mayor número de los registros + 1
    /// (00001 si no hay ninguno).
    /// </summary>
    public static string SiguienteNumero(IEnumerable<LicenseRecord> registros)
    {
        // Only the prefix is stripped, case-insensitively. Numbers that do not parse count as 0,
        // so "LIC-BB-00007" and "lic-bb-00012" give max 12 and a result of "LIC-BB-00013".
        int max = registros.Select(r => int.TryParse(r.Sos.Replace(PrefijoNumero, "", StringComparison.OrdinalIgnoreCase), out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // Numbers past 99999 keep growing in width, for example 100000 prints as six digits.
        return $"{PrefijoNumero}{max + 1:00000}";
    }

    /// <summary>
    /// Firma la licencia para el cliente, guarda el .lic en la carpeta de salida y registra la emisión
    /// (reemplazando un registro previo con el mismo SOS/licencia). Devuelve la ruta del .lic generado.
    /// Toma los datos del cliente del <paramref name="registro"/> (SOS, equipo, razón social, estación, módulos, vencimiento).
    /// La clave de reseteo de admin local de esa PC NO se firma acá — se genera aparte con
    /// <see cref="GenerarCodigoReseteoAdmin"/>.
    /// </summary>
    public string Emitir(LicenseRecord registro)
    {
        var privPath = Path.Combine(_folder, PrivateKeyFile);
        if (!File.Exists(privPath)) throw new InvalidOperationException("No hay claves. Generá el par de claves primero (EnsureKeys).");
        // Empty machine codes are rejected because the verifier compares this value exactly, apart
        // from case.
        if (string.IsNullOrWhiteSpace(registro.CodigoEquipo)) throw new ArgumentException("Falta el código de equipo.", nameof(registro));

        // Changes to registro happen before signing, so a failed signature leaves the caller's
        // object already marked Generada.
        registro.FechaGenerada = DateTimeOffset.Now;
        registro.Estado = LicenseRecordStatus.Generada;

        var data = new LicenseData(registro.Sos, registro.CodigoEquipo.Trim(), registro.RazonSocial, registro.Estacion,
            registro.Emision, registro.Vencimiento,
            registro.Modulos is { Length: > 0 } ? registro.Modulos : new[] { "pesaje" });
        var pem = LicenseSigner.Sign(data, File.ReadAllText(privPath).Trim());

        var licFolder = Path.Combine(_folder, LicenseSubfolder);
        Directory.CreateDirectory(licFolder);
        // The file name comes from the SOS. Two SOS values that sanitize to the same name
        // overwrite each other's .lic.
        var licPath = Path.Combine(licFolder, SanitizarNombre(registro.Sos) + ".lic");
        File.WriteAllText(licPath, pem);

        var registros = Cargar();
        // Re-issuing the same SOS replaces its record. That includes a revoked one, which goes
        // back to Generada.
        registros.RemoveAll(r => string.Equals(r.Sos, registro.Sos, StringComparison.OrdinalIgnoreCase));
        registros.Add(registro);
        Guardar(registros);
        return licPath;
    }

    /// <summary>
    /// Clave de reseteo del admin LOCAL de una estación concreta, ligada a su equipo y vencimiento: se firma
    /// con la misma clave privada que firma los .lic (Users.AdminRecovery).
    /// </summary>
    public string GenerarCodigoReseteoAdmin(string codigoEquipo, DateOnly vence)
    {
        var privPath = Path.Combine(_folder, PrivateKeyFile);
        if (!File.Exists(privPath)) throw new InvalidOperationException("No hay claves. Generá el par de claves primero (EnsureKeys).");
        if (string.IsNullOrWhiteSpace(codigoEquipo)) throw new ArgumentException("Falta el código de equipo.", nameof(codigoEquipo));
        // This is the same private key as the licenses, so anyone holding the public key in the
        // installer can check both.
        return Albatross.Core.Users.AdminRecovery.Firmar(new Albatross.Core.Users.AdminRecoveryToken(codigoEquipo.Trim(), vence), File.ReadAllText(privPath).Trim());
    }

    /// <summary>Marca una licencia como revocada en el registro (no borra el .lic ya emitido).</summary>
    public void Revocar(string sos)
    {
        var registros = Cargar();
        var r = registros.FirstOrDefault(x => string.Equals(x.Sos, sos, StringComparison.OrdinalIgnoreCase));
        // An unknown SOS is ignored and the registry file is not rewritten.
        if (r is not null) { r.Estado = LicenseRecordStatus.Revocada; Guardar(registros); }
    }

    private static string SanitizarNombre(string nombre)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '-');
        // A name that is blank after replacement falls back to "licencia", so several blank SOS
        // values share one file.
        return string.IsNullOrWhiteSpace(nombre) ? "licencia" : nombre;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
