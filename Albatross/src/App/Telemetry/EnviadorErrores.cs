global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Net.Http.Json;
global using System.Threading;
global using System.Threading.Tasks;
global using Albatross.Core.Licensing;
global using Albatross.Logging;
using System.Text.Json;

namespace Albatross.App.Telemetry;

/// <summary>
/// Envía al soporte central los errores ya registrados por la app: el envío
/// se apoya en el <see cref="IErrorLog"/> que cada app ya escribe. <b>Default OFF</b>:
/// solo manda si se creó habilitado (consentimiento del dueño).
/// Si no hay red no marca y reintenta en el próximo ciclo. Las fallas de red o de E/S se tragan.
/// </summary>
public sealed class EnviadorErrores : IDisposable
{
    private const string MarcaFileName = "errores-enviados.txt";
    private static readonly TimeSpan IntervaloPredeterminado = TimeSpan.FromMinutes(15);

    private readonly IErrorLog _errorLog;
    private readonly Func<string?> _codigoEquipo;
    private readonly Func<string?> _licencia;
    private readonly Func<string?> _urlServidor;
    private readonly string _dir;
    private readonly LogSeverity _severidadMinima;
    private readonly Func<Version?> _versionActual;
    private readonly int _maxPorLote;
    private readonly HttpClient _http;
    private readonly bool _httpPropio;
    private readonly TimeSpan _intervalo;

    private CancellationTokenSource? _cts;
    private Task? _bucle;
    private readonly Lock _marcaGate = new();

    public EnviadorErrores(
        IErrorLog errorLog,
        Func<string?> codigoEquipo,
        Func<string?> urlServidor,
        string settingsDirectory,
        bool habilitado,
        Func<string?>? licencia = null,
        LogSeverity severidadMinima = LogSeverity.Error,
        Func<Version?>? versionActual = null,
        int maxPorLote = 100,
        TimeSpan? intervalo = null,
        HttpClient? http = null)
    {
        _errorLog = errorLog;
        _codigoEquipo = codigoEquipo;
        _licencia = licencia ?? (() => null);
        _urlServidor = urlServidor;
        _dir = settingsDirectory;
        Habilitado = habilitado;
        _severidadMinima = severidadMinima;
        _versionActual = versionActual ?? (() => typeof(EnviadorErrores).Assembly.GetName().Version);
        // Values below 1 are clamped to 1, so each cycle sends at least one entry.
        _maxPorLote = maxPorLote < 1 ? 1 : maxPorLote;
        _intervalo = intervalo ?? IntervaloPredeterminado;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _httpPropio = http is null;
    }

    /// <summary>True si el dueño dejó habilitado el envío (consentimiento en el flag).
    /// Default OFF: si no se consintió, no se envía nada.</summary>
    public bool Habilitado { get; }

    /// <summary>Lanza el bucle periódico en background (no-op si está deshabilitado o ya
    /// corre). La primera ráfaga sale al abrir; luego cada <c>intervalo</c> (15 min por
    /// defecto). Los fallos se tragan: nunca detiene ni falla la app.</summary>
    public void Iniciar()
    {
        // Not thread-safe: two concurrent calls could both see _bucle as null and start two loops.
        if (!Habilitado || _bucle is not null)
            return;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _bucle = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Sending runs before the first delay, so the first batch goes out as soon as the
                // app starts.
                try { await EnviarPendientesAsync(ct); }
                catch (Exception) { /* se traga: se reintenta en el próximo ciclo */ }
                try { await Task.Delay(_intervalo, ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    /// <summary>Envía las entradas nuevas (desde la última marca) y, si el servidor
    /// acepta la ráfaga, avanza la marca a la más reciente enviada. No-op si está
    /// deshabilitado. Devuelve la cantidad aceptada por el servidor.</summary>
    public async Task<int> EnviarPendientesAsync(CancellationToken ct = default)
    {
        if (!Habilitado) return 0;
        try
        {
            var marca = LeerMarca();
            // At most the latest 1000 entries are considered; if more than 1000 pile up between
            // cycles, the older ones are never sent.
            var recientes = _errorLog.ReadRecent(1000, _severidadMinima);
            var pendientes = recientes
                .Where(e => marca is null || e.Timestamp > marca.Value)
                .OrderBy(e => e.Timestamp)
                .Take(_maxPorLote)
                .ToList();
            if (pendientes.Count == 0) return 0;

            var directorio = DirectorioDatos();
            var codigo = _codigoEquipo();
            var lic = _licencia();
            var version = _versionActual()?.ToString(3);

            var entradas = new List<EntradaError>();
            entradas.AddRange(pendientes.Select(e => new EntradaError(
                e.Timestamp, e.Severity.ToString(), e.Source, Limpiar(e.Message, directorio) ?? "", Limpiar(e.Detail, directorio))));

            var reporte = new ReporteErrores(codigo, lic, version, entradas);
            var baseUri = new Uri(UrlServidor());
            using var resp = await _http.PostAsJsonAsync(new Uri(baseUri, OnlineErrors.RutaErrores), reporte, ct);
            if (!resp.IsSuccessStatusCode)
                return 0; // sin red / rechazo: no comitea, reintenta en el próximo ciclo

            RespuestaErrores? r;
            try { r = await resp.Content.ReadFromJsonAsync<RespuestaErrores>(ct); }
            catch (JsonException) { r = null; }
            catch (NotSupportedException) { r = null; }

            // The mark advances on any 2xx, even if the body cannot be read, so an accepted batch
            // is not resent; the return value is then 0.
            GuardarMarca(pendientes[^1].Timestamp);
            return r?.Aceptadas ?? 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or IOException)
        {
            // Other exceptions, such as JSON serialization errors, are not caught here; the
            // background loop swallows them.
            return 0; // sin red / error local: best-effort, se reintenta luego
        }
    }

    private DateTimeOffset? LeerMarca()
    {
        lock (_marcaGate)
        {
            try
            {
                var path = Path.Combine(_dir, MarcaFileName);
                // RoundtripKind together with the "O" format keeps the offset exactly, so
                // comparing against it is exact.
                if (File.Exists(path)
                    && DateTimeOffset.TryParse(File.ReadAllText(path).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var marca))
                    return marca;
            }
            catch (IOException) { /* sin marca: se reenvía desde el principio */ }
            return null;
        }
    }

    private void GuardarMarca(DateTimeOffset hasta)
    {
        lock (_marcaGate)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(Path.Combine(_dir, MarcaFileName), hasta.ToString("O"));
            }
            catch (IOException) { /* si no se marca, se reenvía */ }
        }
    }

    /// Quita del texto la carpeta de datos y el perfil del usuario: el detalle técnico
    /// basta para diagnosticar y no filtra información del cliente.
    private static string? Limpiar(string? texto, string datosDirectory)
    {
        if (string.IsNullOrEmpty(texto)) return texto;
        var t = texto;
        if (!string.IsNullOrEmpty(datosDirectory))
            t = t.Replace(datosDirectory, "<datos>", StringComparison.OrdinalIgnoreCase);
        var usuario = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(usuario))
            t = t.Replace(usuario, "<usuario>", StringComparison.OrdinalIgnoreCase);
        return t;
    }

    private string DirectorioDatos() => _dir;

    private string UrlServidor()
    {
        var u = _urlServidor();
        if (string.IsNullOrWhiteSpace(u)) u = "https://licencias.example/";
        return u!.EndsWith('/') ? u : u + "/";
    }

    public void Dispose()
    {
        // The loop task is not awaited; Cancel only ends the current wait or request.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { }
        _cts?.Dispose();
        // A client passed in belongs to the caller; only the one made here is disposed.
        if (_httpPropio) _http.Dispose();
    }
}
