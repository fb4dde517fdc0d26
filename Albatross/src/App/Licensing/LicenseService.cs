using Albatross.Core.Licensing;
using Albatross.Logging;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Albatross.App.Licensing
{
    /// <summary>
    /// Estado de la licencia de la app: evalúa prueba / activa / vencida y guarda el archivo de licencia.
    /// </summary>
    public sealed class LicenseService
    {
        /// <summary>Días de prueba antes de bloquear el cálculo.</summary>
        public const int DiasPrueba = 60;
        private const string LicenseFileName = "licencia.lic";
        private const string PurchaseUrlFileName = "compra-url.txt";

        /// <summary>Dirección de compra por defecto. El local la puede cambiar con el archivo
        /// <c>compra-url.txt</c> en su carpeta, sin reinstalar. Admite <c>{codigo}</c>, que se
        /// reemplaza por el código de equipo del local.</summary>
        public const string UrlCompraPredeterminada = "https://tienda.example/shop";

        /// <summary>Dirección del servidor automático de licencias por defecto.</summary>
        public const string UrlServidorPredeterminada = "https://licencias.example/";
        private const string ServerUrlFileName = "servidor-licencias.txt";

        private readonly IMachineFingerprint _fingerprint;
        private readonly string _dir;
        private readonly LicenseVerifier _verifier;
        private readonly Func<DateOnly> _hoy;
        private readonly IErrorLog _errorLog;
        private readonly int _diasPrueba;
        private readonly TrialTracker _trial;
        private readonly ClockGuard _reloj;
        private readonly ModuleTrialService _moduleTrials;
        // Un HttpClient propio del servicio (timeout de 20 s). Los tests inyectan uno propio.
        private readonly HttpClient _http;

        public LicenseService(IMachineFingerprint fingerprint, string settingsDirectory,
            string? publicKeyBase64 = null,
            Func<DateOnly>? hoy = null, IErrorLog? errorLog = null,
            int diasPrueba = DiasPrueba,
            TrialTracker? trialTracker = null, ClockGuard? clockGuard = null,
            ModuleTrialService? moduleTrialService = null,
            HttpClient? http = null)
        {
            // The 20-second timeout applies only to the client built here; an injected client
            // keeps whatever timeout it has.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _fingerprint = fingerprint;
            _dir = settingsDirectory;
            _verifier = LicenseVerifier.FromPublicKeyBase64(publicKeyBase64
                ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZunM4ON7pCIN7YO3/K1pPt13sNipDRd672Ksgh618nSkeqYwFw9x3pS8bspK904rthT+jZYM4Ar2xKRVFDq9TQ==");
            // The local date, not UTC, is what the trial, the clock guard and the license expiry
            // are all compared against.
            _hoy = hoy ?? (() => DateOnly.FromDateTime(DateTime.Now));
            _errorLog = errorLog ?? NullErrorLog.Instance;
            _diasPrueba = diasPrueba;
            // The trial tracker and clock guard share the settings directory and the same date
            // source, so tests can inject one date function and control them all.
            _trial = trialTracker ?? TrialTracker.Predeterminado(settingsDirectory, _hoy);
            _reloj = clockGuard ?? ClockGuard.Predeterminado(settingsDirectory);
            _moduleTrials = moduleTrialService
                            ?? new ModuleTrialService(settingsDirectory, _hoy);
        }

        /// <summary>Código de equipo (el que se manda al vendedor para que firme la licencia).</summary>
        public string CodigoEquipo => _fingerprint.CodigoEquipo;

        /// <summary>Para mostrar en pantalla/logs: de qué secciones se compone la huella.</summary>
        public string Diagnostico => _fingerprint.Diagnostico;

        /// <summary>
        /// Dirección de compra para mostrarle al papá. Sale, en este orden, de:
        /// el archivo <c>compra-url.txt</c> en la carpeta de la app (si el local tiene
        /// OTRA tienda, la pone él sin tocar el programa), o la dirección por defecto.
        /// El marcador <c>{codigo}</c> se reemplaza por el código de equipo.
        /// </summary>
        public string UrlDeCompra()
        {
            var baseUrl = UrlCompraPredeterminada;
            try
            {
                var archivo = Path.Combine(_dir, PurchaseUrlFileName);
                if (File.Exists(archivo))
                {
                    var contenido = File.ReadAllText(archivo).Trim();
                    // A file holding only whitespace counts as absent, so the default purchase
                    // address stays.
                    if (!string.IsNullOrWhiteSpace(contenido)) baseUrl = contenido;
                }
            }
            catch (IOException) { /* archivo inaccesible: queda la dirección por defecto */ }
            // The equipment code is URL-escaped before it replaces {codigo}; a URL without the
            // placeholder is returned unchanged.
            return baseUrl.Replace("{codigo}", Uri.EscapeDataString(_fingerprint.CodigoEquipo));
        }

        private string LicensePath => Path.Combine(_dir, LicenseFileName);

        /// <summary>
        /// Estado actual: si hay licencia válida y del mismo equipo la usa, si no cae en
        /// la prueba de 60 días (primer uso absoluto). Lee el disco en cada llamada —es
        /// instantáneo y permite reaccionar a un archivo copiado con la app abierta—; si
        /// el archivo falta o no se puede leer, se sigue como si no hubiera licencia
        /// (motivo en <see cref="IErrorLog"/>: un permiso/antivirus roto queda registrado).
        /// </summary>
        public LicenseState Evaluar()
        {
            // The clock guard is asked first so the date used for the trial and for the license
            // check can never go back past the latest date already recorded; a clock set back
            // still sees the recorded day.
            var hoy = _reloj.HoyEfectivo(_hoy()); // best-effort si el reloj va para atrás
            // Reading the trial start also writes it into every slot, so a first call on a new
            // machine starts the 60-day trial today even when a valid license is present.
            var inicioPrueba = _trial.ObtenerInicio();
            var check = (LicenseCheck?)null;
            try
            {
                if (File.Exists(LicensePath))
                    check = _verifier.Verify(File.ReadAllText(LicensePath), _fingerprint.CodigoEquipo, hoy);
            }
            catch (Exception ex) { _errorLog.LogException(LogSeverity.Warning, "Licencia", "No se pudo leer el archivo de licencia", ex); }
            // A null check means no license file, or one that could not be read; the evaluator
            // then decides from the trial start alone.
            return LicenseEvaluator.Evaluate(check, inicioPrueba, hoy, _diasPrueba);
        }

        /// <summary>
        /// El programa completo (licencia activada, lo que indica la prueba general o un
        /// módulo abierto a todos) incluye esta función → no se le cobra por usarla.
        /// Fuera de eso consulta si el módulo está bonificado o la prueba aparte del mismo
        /// módulo: 30 días desde el primer uso en esta máquina, cada módulo la suya.
        /// </summary>
        public bool TieneAcceso(string modulo)
        {
            // Evaluar reads the license file and the trial slots again on every call, so a license
            // copied in while the app is open takes effect on the next access check.
            if (LicenseModules.IncluyeModulo(Evaluar(), modulo)) return true;

            // Checking the seasonal bonus before the module trial means a bonused module never
            // starts or uses up its own 30-day trial.
            return LicenseModules.EstaBonificado(modulo, _reloj.HoyEfectivo(_hoy()))
                   || _moduleTrials.PruebaVigente(modulo);
        }

        /// <summary>Si este módulo está en su ventana de regalo por temporada (aviso/registro).</summary>
        public bool EstaBonificado(string modulo)
            => LicenseModules.EstaBonificado(modulo, _reloj.HoyEfectivo(_hoy()));

        /// <summary>Si la prueba de 30 días de <paramref name="modulo"/> ya se usó en esta máquina (aunque haya vencido).</summary>
        public bool PruebaDeModuloIniciada(string modulo) => _moduleTrials.PruebaIniciada(modulo);

        /// <summary>Si la prueba de 30 días de <paramref name="modulo"/> sigue vigente hoy.</summary>
        public bool PruebaDeModuloVigente(string modulo) => _moduleTrials.PruebaVigente(modulo);

        /// <summary>Cuándo vence la prueba de <paramref name="modulo"/>, o null si nunca se usó.</summary>
        public DateOnly? FinDePruebaDeModulo(string modulo) => _moduleTrials.FinDePrueba(modulo);

        /// <summary>Inicia ya la prueba de 30 días de <paramref name="modulo"/> (si todavía no se usó en esta máquina). No-op si la prueba ya corría.</summary>
        public void IniciarPruebaDeModulo(string modulo) => _moduleTrials.IniciarPrueba(modulo);

        /// <summary>Valida y, si es válido y del equipo, copia a licencia.lic. Devuelve mensaje para UI.</summary>
        public (bool ok, string mensaje) CargarDesdeArchivo(string path)
        {
            string texto;
            // A read failure returns the message to the UI without writing to the error log.
            try { texto = File.ReadAllText(path); }
            catch (Exception ex) { return (false, "No se pudo leer el archivo: " + ex.Message); }
            return Instalar(texto);
        }

        /// <summary>Dirección del servidor automático de licencias (sale del archivo
        /// <c>servidor-licencias.txt</c> si el local tiene uno propio —o para pruebas—,
        /// si no de <see cref="UrlServidorPredeterminada"/>).</summary>
        public string UrlServidor()
        {
            var baseUrl = UrlServidorPredeterminada;
            try
            {
                var archivo = System.IO.Path.Combine(_dir, ServerUrlFileName);
                if (System.IO.File.Exists(archivo))
                {
                    var contenido = System.IO.File.ReadAllText(archivo).Trim();
                    // Text has already been trimmed, so an all-whitespace file also leaves the
                    // default server.
                    if (contenido.Length > 0) baseUrl = contenido;
                }
            }
            catch (IOException) { }
            // The trailing slash matters: with a relative Uri like "api/activar", a base without
            // one would lose its last path segment.
            return baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        }

        /// <summary>
        /// Activación automática por internet: el papá pone el código de activación y el
        /// servidor (api/activar) firma la licencia atada a SU código de equipo. Si devuelve
        /// la licencia firmada se instala igual que un archivo.
        /// </summary>
        public async Task<(bool ok, string mensaje)> ActivarOnlineAsync(string codigoEscrito, CancellationToken ct = default)
        {
            // Normalization happens before any network call, so a malformed code never reaches the
            // server.
            var code = ActivationCode.Normalizar(codigoEscrito);
            if (code is null)
                return (false, "Revisá el código: tiene que tener la forma ALB-XXXX-XXXX-XXXX.");

            // Three version parts, e.g. 2.1.0; an assembly with no version sends an empty string.
            var version = typeof(LicenseService).Assembly.GetName().Version?.ToString(3) ?? "";
            var pedido = new ActivationRequest(code, _fingerprint.CodigoEquipo, version);

            ActivationResponse? respuesta;
            try
            {
                using var resp = await _http.PostAsJsonAsync(new Uri(new Uri(UrlServidor()), "api/activar"), pedido, ct);
                // 429 is handled before reading the body because a rate-limit reply need not carry
                // a parseable response.
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                    return (false, "Demasiados intentos seguidos. Esperá un minuto y probá de nuevo.");
                // A body that is not JSON, or has an unexpected content type, is treated the same
                // as an empty body.
                try { respuesta = await resp.Content.ReadFromJsonAsync<ActivationResponse>(ct); }
                catch (JsonException) { respuesta = null; }        // cuerpo que no es JSON
                catch (NotSupportedException) { respuesta = null; } // content-type inesperado

                if (respuesta is null)
                {
                    _errorLog.Log(LogSeverity.Warning, "Licencia",
                        $"Respuesta inesperada del servidor de licencias ({(int)resp.StatusCode}).");
                    return (false, $"El servidor de licencias respondió algo inesperado ({(int)resp.StatusCode}). Probá más tarde o activá sin internet con el archivo .lic.");
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
            {
                _errorLog.LogException(LogSeverity.Info, "Licencia", "No se pudo conectar con el servidor de licencias", ex);
                return (false, "No se pudo conectar con el servidor de licencias. Revisá la conexión a internet, o activá sin internet con el código de equipo y el archivo .lic.");
            }

            // With no license in the response, the server's message is shown as is, e.g. for a
            // used or unknown code.
            if (respuesta.Licencia is null)
                return (false, respuesta.Mensaje); // mensaje amable desde el servidor

            var (ok, msg) = Instalar(respuesta.Licencia);
            // On success the server's message is shown; if installing fails, the local reason
            // replaces it.
            return ok ? (true, respuesta.Mensaje) : (false, msg);
        }

        /// <summary>Verifica el texto de una licencia, la guarda en licencia.lic y devuelve
        /// el mensaje para la pantalla.</summary>
        private (bool ok, string mensaje) Instalar(string texto)
        {
            // Verification uses the guarded date, so a clock set back cannot make an expired
            // license pass as current.
            var check = _verifier.Verify(texto, _fingerprint.CodigoEquipo, _reloj.HoyEfectivo(_hoy()));
            // Only these three results reject the text; Vencida falls through and is still saved,
            // so the file is kept and the app runs in demo mode.
            switch (check.Resultado)
            {
                case LicenseCheckResult.Malformada:
                    return (false, "El archivo no es una licencia válida.");
                case LicenseCheckResult.FirmaInvalida:
                    return (false, "La firma de la licencia no es válida.");
                case LicenseCheckResult.OtroEquipo:
                    return (false, "Esta licencia es para otro equipo (no coincide el código de equipo).");
            }
            try
            {
                // The settings folder may not exist yet on a first install, so it is created
                // before writing.
                Directory.CreateDirectory(_dir);
                File.WriteAllText(LicensePath, texto);
            }
            catch (Exception ex)
            {
                _errorLog.LogException(LogSeverity.Warning, "Licencia", "No se pudo guardar la licencia cargada", ex);
                return (false, "No se pudo guardar la licencia: " + ex.Message);
            }
            // Vencida still returns ok=true because the file was installed; the message tells the
            // user it is in demo mode.
            return check.Resultado == LicenseCheckResult.Vencida
                ? (true, "Licencia cargada, pero está vencida (la app queda en modo demo).")
                : (true, "Licencia cargada y activada.");
        }
    }

    /// <summary>
    /// Prueba de 30 días PROPIA de cada módulo de pago, cada uno con su casillero en el
    /// registro y sus archivos espejo — igual que la evaluación general, pero independiente:
    /// probar un módulo no le regala nada a otro.
    /// </summary>
    public sealed class ModuleTrialService
    {
        public const int DiasPrueba = 30;

        private readonly Func<DateOnly> _hoy;
        private readonly ClockGuard _reloj;
        private readonly Func<string, TrialTracker> _trackerFactory;

        /// <param name="trackerFactory">Para tests: arma el <see cref="TrialTracker"/> de un módulo; en runtime se arma el predeterminado (registro + archivos espejo).</param>
        public ModuleTrialService(string appFolder, Func<DateOnly> hoy, ClockGuard? clockGuard = null,
            Func<string, TrialTracker>? trackerFactory = null)
        {
            _hoy = hoy;
            _reloj = clockGuard ?? ClockGuard.Predeterminado(appFolder);
            // A new tracker is built on every call, so every query reads the slots from disk
            // again.
            _trackerFactory = trackerFactory ?? (modulo => TrackerPredeterminado(appFolder, modulo, _hoy));
        }

        private static TrialTracker TrackerPredeterminado(string appFolder, string modulo, Func<DateOnly> hoy)
        {
            // Trimming and lowercasing make "Ctg " and "ctg" share one trial.
            var key = modulo.Trim().ToLowerInvariant();
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new TrialTracker([
                new RegistryTrialSlot("mt-" + key),
                new FileTrialSlot(Path.Combine(common, "MirerelPesaje", ".mt-" + key)),
                new FileTrialSlot(Path.Combine(local, "MirerelPesaje", ".mt-" + key)),
                new FileTrialSlot(Path.Combine(appFolder, ".mt-" + key)),
            ], hoy);
        }

        private DateOnly HoyEfectivo() => _reloj.HoyEfectivo(_hoy());

        /// <summary>Cuándo vence la prueba de <paramref name="modulo"/>, o null si nunca se usó.</summary>
        public DateOnly? FinDePrueba(string modulo)
            => _trackerFactory(modulo).Peek() is { } inicio ? inicio.AddDays(DiasPrueba) : (DateOnly?)null;

        /// <summary>Si la prueba de <paramref name="modulo"/> ya se usó en esta máquina (aunque haya vencido).</summary>
        public bool PruebaIniciada(string modulo) => _trackerFactory(modulo).Peek() is not null;

        /// <summary>Si la prueba de <paramref name="modulo"/> sigue vigente hoy (se usó y no pasaron <see cref="DiasPrueba"/> días).</summary>
        public bool PruebaVigente(string modulo)
            => FinDePrueba(modulo) is { } fin && HoyEfectivo() <= fin;

        /// <summary>Inicia ya la prueba de 30 días de <paramref name="modulo"/> (si todavía no se usó en esta máquina); no-op si la prueba ya corría.</summary>
        public void IniciarPrueba(string modulo)
            => _trackerFactory(modulo).ObtenerInicio();
    }
}
