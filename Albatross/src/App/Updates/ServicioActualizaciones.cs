/*
 * Finds, checks and stages application updates from a server. BuscarAsync fetches a signed version
 * manifest, verifies it with the public key and compares its version with the running one. The
 * resulting ActualizacionDisponible carries the verified manifest and the raw signed body.
 * DescargarAsync first clears earlier staged output, then tries a differential build into
 * CarpetaNueva from a signed per-file index, and falls back to the full zip checked against the
 * manifest hash. Both paths write into CarpetaDescargas under the names LanzadorActualizacion
 * looks for. Network failures give null or a false result instead of an exception.
 */
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Net;
global using System.Net.Http;
global using System.Security.Cryptography;
global using System.Threading;
global using System.Threading.Tasks;
global using Albatross.Core.Licensing;
global using Albatross.Logging;

namespace Albatross.App.Updates;

/// <summary>
/// Búsqueda y descarga de actualizaciones publicadas por la empresa: consulta el
/// servidor, verifica la firma del manifiesto y el hash del paquete. El manifiesto firmado
/// es la fuente de verdad; el hash/URL del paquete vienen de él.
/// </summary>
public sealed record ActualizacionDisponible(VersionManifest Manifiesto, bool Obligatoria, string Sobre);

/// <summary>
/// Fields are set once in the constructor, but the server URL, device code and channel file are
/// read again on every call, so changes to them take effect without a new instance.
/// </summary>
public sealed class ServicioActualizaciones
{
    /// <summary>
    /// Read by Canal on every query from the settings directory; a non-empty value overrides the
    /// constructor channel.
    /// </summary>
    private const string CanalFileName = "canal-actualizaciones.txt";
    private const string CarpetaPendiente = "actualizaciones";
    /// <summary>
    /// These three names must match what LanzadorActualizacion checks in the downloads folder, and
    /// it prefers the folder over the zip when both exist.
    /// </summary>
    private const string PaqueteFileName = "pendiente.zip";
    private const string ManifiestoFileName = "pendiente.manifiesto.json";
    private const string CarpetaNuevaName = "pendiente-nueva";

    private readonly HttpClient _http;
    private readonly Func<string?> _codigoEquipo;
    private readonly Func<string?> _urlServidor;
    private readonly string _dir;
    private readonly string _canal;
    /// <summary>
    /// The same key verifies both the version manifest and the per-file index.
    /// </summary>
    private readonly string _publicKey;
    private readonly IErrorLog _errorLog;
    private readonly Func<Version?> _versionActual;

    public ServicioActualizaciones(Func<string?> codigoEquipo, Func<string?> urlServidor,
        string settingsDirectory, string? canal = null, string? publicKeyBase64 = null,
        IErrorLog? errorLog = null, Func<Version?>? versionActual = null, HttpClient? http = null)
    {
        _codigoEquipo = codigoEquipo;
        _urlServidor = urlServidor;
        _dir = settingsDirectory;
        // A null, empty or whitespace channel becomes "estable".
        _canal = string.IsNullOrWhiteSpace(canal) ? "estable" : canal!;
        // Used for every signature check when the caller passes no key.
        _publicKey = publicKeyBase64 ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZunM4ON7pCIN7YO3/K1pPt13sNipDRd672Ksgh618nSkeqYwFw9x3pS8bspK904rthT+jZYM4Ar2xKRVFDq9TQ==";
        _errorLog = errorLog ?? NullErrorLog.Instance;
        _versionActual = versionActual ?? (() => typeof(ServicioActualizaciones).Assembly.GetName().Version);
        // A client created here has a 20-second timeout, which surfaces as TaskCanceledException
        // and is handled by the callers' catch filters.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public string CarpetaDescargas => Path.Combine(_dir, CarpetaPendiente);

    /// <summary>Consulta al servidor. Devuelve la actualización disponible o null si estamos al día
    /// (u offline). El manifiesto se verifica con la clave pública incrustada.</summary>
    public async Task<ActualizacionDisponible?> BuscarAsync(CancellationToken ct = default)
    {
        // Read once so the query and the comparison use the same value; when it is null, any
        // correctly signed and parseable manifest is offered.
        var actual = _versionActual();
        string cuerpo;
        try
        {
            var baseUri = new Uri(UrlServidor());
            var query = $"{OnlineUpdates.RutaVersion}?canal={Uri.EscapeDataString(Canal())}"
                      + $"&actual={Uri.EscapeDataString(actual?.ToString(3) ?? "")}"
                      + $"&equipo={Uri.EscapeDataString(_codigoEquipo() ?? "")}";
            using var r = await _http.GetAsync(new Uri(baseUri, query), ct);
            // 204 is itself a success code, so it is tested explicitly; both it and any failure
            // status mean no update.
            if (r.StatusCode == HttpStatusCode.NoContent || !r.IsSuccessStatusCode)
                return null;
            cuerpo = await r.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            // Only these exception types are absorbed; anything else reaches the caller.
            return null; // offline o servidor caído: no es error, se reintenta luego
        }

        if (string.IsNullOrWhiteSpace(cuerpo)) return null;

        // Verify yields null on a bad signature, and only the verified object is read after this
        // point.
        var manifiesto = ManifestVerifier.Verify(cuerpo, _publicKey);
        if (manifiesto is null)
        {
            _errorLog.Log(LogSeverity.Error, "Actualizaciones",
                "El manifiesto de versión no tiene una firma válida; se ignora.");
            return null;
        }
        if (!Version.TryParse(manifiesto.Version, out var nueva))
        {
            _errorLog.Log(LogSeverity.Warning, "Actualizaciones", "Versión del manifiesto ilegible: " + manifiesto.Version);
            return null;
        }
        if (actual is not null && nueva <= actual) return null;

        var obligatoria = manifiesto.Obligatoria
            || (actual is not null && Version.TryParse(manifiesto.VersionMinima, out var min) && actual < min);

        // The raw body is kept so that DescargarCompletoAsync can store the signed text beside the
        // zip.
        return new ActualizacionDisponible(manifiesto, obligatoria, cuerpo);
    }

    // Carpeta donde un update diferencial arma la versión nueva (copias + archivos
    // descargados) y queda lista para el ayudante: no se publica hasta aplicar.
    public string CarpetaNueva => Path.Combine(CarpetaDescargas, CarpetaNuevaName);

    /// <summary>Prepara la actualización comparando el hash de cada archivo; si el
    /// servidor lo permite, baja SOLO lo que cambió (diferencial). Si no, o algo falla,
    /// baja el paquete completo (.zip) y lo verifica. Siempre se verifica todo por hash.</summary>
    public async Task<(bool ok, string? rutaPaquete, string mensaje)> DescargarAsync(ActualizacionDisponible act, CancellationToken ct = default)
    {
        // Removing the old staged folder and zip first keeps a leftover from an earlier download
        // from being picked up by the launcher.
        Directory.CreateDirectory(CarpetaDescargas);
        TryDeleteDir(CarpetaNueva);
        TryDelete(Path.Combine(CarpetaDescargas, PaqueteFileName));

        // On success the staged folder path is returned in the rutaPaquete slot.
        var dif = await IntentarDiferencialAsync(act, ct);
        if (dif.ok) return dif;

        return await DescargarCompletoAsync(act, ct);
    }

    /// <summary>Update diferencial: arma <see cref="CarpetaNueva"/> copiando de la instalación
    /// los archivos que no cambiaron (por hash) y bajando los que cambiaron,
    /// todo verificado contra hashes firmados.</summary>
    private async Task<(bool ok, string? carpeta, string mensaje)> IntentarDiferencialAsync(ActualizacionDisponible act, CancellationToken ct)
    {
        var m = act.Manifiesto;
        var staged = CarpetaNueva;
        try
        {
            // 1) Índice firmado de archivos de la versión nueva
            var urlIndice = new Uri(new Uri(UrlServidor()), OnlineUpdates.RutaArchivos + "/" + Uri.EscapeDataString(m.Version));
            string cuerpoIndice;
            using (var r = await _http.GetAsync(urlIndice, ct))
            {
                // An empty message with false makes DescargarAsync fall back quietly to the full
                // package.
                if (!r.IsSuccessStatusCode) return (false, null!, "");
                cuerpoIndice = await r.Content.ReadAsStringAsync(ct);
            }
            var indice = ManifiestoArchivosVerifier.Verify(cuerpoIndice, _publicKey);
            // An unverifiable or empty index cannot describe the new version, so the full package
            // is used instead.
            if (indice is null || indice.Archivos.Count == 0) return (false, null!, "");

            // 2) Staged: arranca del contenido actual; copia lo que no cambió, descarga lo que sí
            var instalacion = AppContext.BaseDirectory;
            Directory.CreateDirectory(staged);
            foreach (var a in indice.Archivos)
            {
                // Index paths use '/' and are converted to the local separator before they are
                // combined.
                var rel = a.Ruta.Replace('/', Path.DirectorySeparatorChar);
                var destinoArchivo = Path.Combine(staged, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(destinoArchivo)!);
                var enInstalacion = Path.Combine(instalacion, rel);

                // An installed file whose SHA-256 matches is copied instead of downloaded; the
                // comparison ignores case because the local hash is lowercase hex.
                if (File.Exists(enInstalacion) && string.Equals(HashArchivo(enInstalacion), a.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(enInstalacion, destinoArchivo, overwrite: true);
                    continue;
                }
                var bytes = await DescargarArchivoAsync(m.Version, a.Ruta, ct);
                // A single missing or mismatching file discards the whole staged folder, so a
                // partly built version is never left for the launcher.
                if (bytes is null || !string.Equals(HashBytes(bytes), a.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteDir(staged);
                    return (false, null!, ""); // archivo descargado no verifica → completo
                }
                await File.WriteAllBytesAsync(destinoArchivo, bytes, ct);
            }
            return (true, staged, "Actualización " + m.Version + " descargada (solo lo que cambió).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UriFormatException)
        {
            // Exceptions of other types are not caught here and propagate out of DescargarAsync.
            _errorLog.LogException(LogSeverity.Warning, "Actualizaciones", "Falló el update diferencial; se intenta el paquete completo", ex);
            TryDeleteDir(staged);
            return (false, null!, "");
        }
    }

    private async Task<byte[]?> DescargarArchivoAsync(string version, string ruta, CancellationToken ct)
    {
        var url = new Uri(new Uri(UrlServidor()), $"{OnlineUpdates.RutaArchivo}/{Uri.EscapeDataString(version)}?ruta={Uri.EscapeDataString(ruta)}");
        using var r = await _http.GetAsync(url, ct);
        // A non-success status yields null, which the caller treats as a verification failure.
        return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync(ct) : null;
    }

    private async Task<(bool ok, string? rutaPaquete, string mensaje)> DescargarCompletoAsync(ActualizacionDisponible act, CancellationToken ct)
    {
        var m = act.Manifiesto;
        var destino = Path.Combine(CarpetaDescargas, PaqueteFileName);
        try
        {
            string hash;
            // ResponseHeadersRead streams the body, so the whole zip is never buffered in memory.
            using (var r = await _http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!r.IsSuccessStatusCode)
                {
                    _errorLog.Log(LogSeverity.Error, "Actualizaciones", $"No se pudo descargar el paquete v{m.Version} ({(int)r.StatusCode}).");
                    return (false, null, "No se pudo descargar la actualización. Probá más tarde.");
                }
                await using var entrada = await r.Content.ReadAsStreamAsync(ct);
                using var sha = SHA256.Create();
                // The CryptoStream hashes bytes as they are written to disk, so one pass produces
                // both the file and its hash.
                await using (var salida = File.Create(destino))
                await using (var crypto = new CryptoStream(salida, sha, CryptoStreamMode.Write))
                {
                    await entrada.CopyToAsync(crypto, ct);
                }
                // Hash is read only after the using block has disposed the CryptoStream, which
                // finalizes the digest.
                hash = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            }

            if (!string.Equals(hash, m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The file that failed the check is deleted so it cannot be applied later.
                TryDelete(destino);
                _errorLog.Log(LogSeverity.Error, "Actualizaciones",
                    "El paquete descargado (v" + m.Version + ") no coincide con el hash firmado; se descartó.");
                return (false, null, "La descarga no coincidió con la firma y se descartó por seguridad. Probá de nuevo.");
            }

            // The manifest is written only after the hash check passes, so a
            // pendiente.manifiesto.json exists only beside a verified zip.
            File.WriteAllText(Path.Combine(CarpetaDescargas, ManifiestoFileName), act.Sobre);
            return (true, destino, "Actualización " + m.Version + " descargada y verificada.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UriFormatException)
        {
            _errorLog.LogException(LogSeverity.Warning, "Actualizaciones", "No se pudo descargar la actualización", ex);
            // Removes any partial zip left by an interrupted download.
            TryDelete(destino);
            return (false, null, "No se pudo descargar la actualización. Revisá la conexión e intentá de nuevo.");
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole, and emits lowercase hex to
    /// match HashBytes.
    /// </summary>
    private static string HashArchivo(string ruta)
    {
        using var fs = File.OpenRead(ruta);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The trailing slash makes relative routes append: with a base ending in /api and no slash,
    /// Uri resolution would replace "api" instead of adding under it.
    /// </summary>
    private string UrlServidor()
    {
        var u = _urlServidor();
        if (string.IsNullOrWhiteSpace(u)) u = "https://licencias.example/";
        return u!.EndsWith('/') ? u : u + "/";
    }

    /// Canal de actualizaciones: el archivo canal-actualizaciones.txt (si existe) pisa el default.
    private string Canal()
    {
        // Any I/O error or an empty file falls back to the constructor channel.
        try
        {
            var path = Path.Combine(_dir, CanalFileName);
            if (File.Exists(path))
            {
                var valor = File.ReadAllText(path).Trim();
                if (valor.Length > 0) return valor;
            }
        }
        catch (IOException) { /* ante la duda, el canal por defecto */ }
        return _canal;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }

    /// <summary>
    /// UnauthorizedAccessException is also ignored, because read-only files inside the folder can
    /// block a recursive delete.
    /// </summary>
    private static void TryDeleteDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
