using Albatross.App.Comm;
using Albatross.App.Mvvm;
using Albatross.Comm.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Albatross.Logging;

namespace Albatross.App.ViewModels;

/// <summary>
/// Estado vivo de una balanza configurada: mantiene su propio canal abierto y expone los últimos datos
/// para la presentación — la <see cref="WeightReading"/> (bruto / tara / neto / estabilidad) y la
/// <b>salud de la comunicación</b> derivada de si están llegando tramas y si son interpretables — con
/// la que la UI muestra cómo está la lectura. Si <see cref="AutoReconnect"/> está activo, no deja la
/// balanza caerse: si el puerto está cerrado o la comunicación falla, reintenta (<see cref="ReconnectAsync"/>).
/// </summary>
public sealed class ScaleChannel : ObservableObject, IAsyncDisposable
{
    private readonly IndicatorConnectionService _service;
    private readonly Action<Action> _invokeOnUiThread;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IErrorLog _errorLog;
    private readonly EventHandler<WeightReading> _onReading;
    private readonly EventHandler<Exception> _onError;
    private DateTimeOffset? _connectedAt;
    private DateTimeOffset? _lastReadingAt;
    private DateTimeOffset? _lastErrorAt;
    private DateTimeOffset? _lastAttemptAt;
    private string? _connectError;
    private bool _connectFailureLogged;
    private bool _busy;
    private decimal _gross;
    private decimal _tare;
    private decimal _net;
    private StabilityState _stability;
    private bool _isConnected;

    /// <summary>
    /// Lo que no se recibe por este tiempo cuenta al canal como sin comunicación en la salud que
    /// muestra la UI.
    /// </summary>
    public static readonly TimeSpan ReadingTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Intervalo mínimo entre dos intentos de (re)conexión, para no machacar el puerto y el log.
    /// </summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    /// <summary>Se dispara para informar de cambios de estado del canal.</summary>
    public event EventHandler<string>? StatusChanged;

    public ScaleChannel(ScaleDefinition definition, IndicatorConnectionService service,
        Action<Action> invokeOnUiThread, Func<DateTimeOffset> clock, IErrorLog errorLog)
    {
        Definition = definition;
        _service = service;
        _invokeOnUiThread = invokeOnUiThread;
        _clock = clock;
        _errorLog = errorLog;
        // Service events may arrive off the UI thread, so every handler marshals through
        // _invokeOnUiThread before touching bound properties or the timestamps that RefreshHealth
        // reads.
        _onReading = (_, reading) => _invokeOnUiThread(() => OnReading(reading));
        // A bad frame only stamps _lastErrorAt and logs at Info; the connection stays open and
        // listening, so a single unreadable frame never drops the channel.
        _onError = (_, ex) => _invokeOnUiThread(() =>
        {
            _lastErrorAt = _clock();
            RefreshHealth();
            _errorLog.LogException(LogSeverity.Info, "Pesaje.Indicador", $"{Name}: error leyendo una trama del indicador (se sigue escuchando)", ex);
        });
        // The handlers are kept in fields so DisposeAsync can unsubscribe the same delegate
        // instances; lambdas written inline there would never match.
        _service.ReadingReceived += _onReading;
        _service.ErrorOccurred += _onError;
        ReconnectCommand = new AsyncRelayCommand(ReconnectAsync);
    }

    public ScaleDefinition Definition { get; }

    public string Name => Definition.Name;

    public string RoleText => Definition.RoleText;

    public string PortName => Definition.Settings.PortName;

    /// <summary>Título para la "laminilla" de la pestaña: nombre + rol + puerto, p. ej. «Balanza 1 – Pasaje (COM3)».</summary>
    public string Title => $"{Definition.Name} – {Definition.RoleText} ({PortName})";

    /// <summary>
    /// Si está activo, un watchdog reabre el puerto (<see cref="ReconnectAsync"/>) cuando la
    /// comunicación de esta balanza cae o se queda el puerto cerrado.
    /// </summary>
    public bool AutoReconnect { get; set; }

    /// <summary>Peso bruto (con tara) según la última trama recibida.</summary>
    public decimal Gross
    {
        get => _gross;
        private set => SetProperty(ref _gross, value);
    }

    /// <summary>Tara según la última trama recibida.</summary>
    public decimal Tare
    {
        get => _tare;
        private set => SetProperty(ref _tare, value);
    }

    /// <summary>Peso neto (bruto − tara) según la última trama recibida.</summary>
    public decimal Net
    {
        get => _net;
        private set => SetProperty(ref _net, value);
    }

    /// <summary>Estabilidad del peso según la última trama recibida.</summary>
    public StabilityState Stability
    {
        get => _stability;
        private set => SetProperty(ref _stability, value);
    }

    /// <summary>Si el puerto de esta balanza está abierto y leyéndola.</summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    /// <summary>
    /// Salud de la comunicación con el indicador ("Ok" / "Warn" / "Error" / "Off"), que el
    /// llamador mapea a los colores de las luces. "Ok" es lectura en vivo; "Warn", tramas
    /// recibidas con errores o a la espera de la primera; "Error", tramas no válidas, sin
    /// recepción de datos o fallo al abrir el puerto.
    /// </summary>
    public string ReadingHealthLevel
    {
        get => _readingHealthLevel;
        private set
        {
            // CanReconnect derives from this level, so its change notification is raised only when
            // the level actually changes.
            if (!SetProperty(ref _readingHealthLevel, value)) return;
            OnPropertyChanged(nameof(CanReconnect));
        }
    }
    private string _readingHealthLevel = "Off";

    public string ReadingHealthText
    {
        get => _readingHealthText;
        private set => SetProperty(ref _readingHealthText, value);
    }
    private string _readingHealthText = "Puerto cerrado";

    /// <summary>Salud de la estabilidad del peso: "Ok" (estable), "Error" (en movimiento), "Off" (no informada / sin lectura).</summary>
    public string StabilityLevel
    {
        get => _stabilityLevel;
        private set => SetProperty(ref _stabilityLevel, value);
    }
    private string _stabilityLevel = "Off";

    public string StabilityText
    {
        get => _stabilityText;
        private set => SetProperty(ref _stabilityText, value);
    }
    private string _stabilityText = "Estabilidad: sin lectura";

    /// <summary>Si se ofrece cerrar y reabrir el puerto: solo cuando la salud de la comunicación es "Error".</summary>
    public bool CanReconnect => ReadingHealthLevel == "Error";

    /// <summary>Reinicio del Puerto.</summary>
    public ICommand ReconnectCommand { get; }

    private void OnReading(WeightReading reading)
    {
        Gross = reading.Gross;
        Tare = reading.Tare;
        Net = reading.Net;
        Stability = reading.Stability;
        _lastReadingAt = _clock();
        RefreshHealth();
    }

    /// <summary>Abre el puerto de esta balanza.</summary>
    public async Task ConnectAsync()
    {
        // _busy stops a watchdog tick and a manual reconnect from opening the port at the same
        // time; the second caller simply returns.
        if (_busy) return;
        _busy = true;
        // Stamped before the attempt, so a connect that fails still counts toward RetryInterval in
        // Tick.
        _lastAttemptAt = _clock();
        try
        {
            await _service.ConnectAsync(Definition.Settings);
            _connectError = null;
            _connectFailureLogged = false;
            _connectedAt = _clock();
            // Timestamps from a previous session are cleared so stale frames don't make a fresh
            // connection look live; health then reads "waiting" until ReadingTimeout after
            // _connectedAt.
            _lastReadingAt = null;
            _lastErrorAt = null;
            Stability = StabilityState.Unknown;
            IsConnected = true;
            StatusChanged?.Invoke(this, $"{Name}: conectada a {PortName}.");
        }
        catch (Exception ex)
        {
            _connectError = ex.Message;
            IsConnected = false;
            StatusChanged?.Invoke(this, $"{Name}: no se pudo abrir {PortName} ({ex.Message}).");
            // Only the first failure in a row is logged; the flag resets on a successful connect,
            // so a scale left unplugged doesn't write a warning every five seconds.
            if (!_connectFailureLogged)
            {
                _errorLog.LogException(LogSeverity.Warning, "Pesaje.Indicador", $"{Name}: no se pudo conectar al puerto {PortName}", ex);
                _connectFailureLogged = true;
            }
        }
        finally
        {
            _busy = false;
            RefreshHealth();
        }
    }

    public async Task DisconnectAsync()
    {
        await _service.DisconnectAsync();
        // Clearing the error makes a deliberate close show "Off" rather than "Error".
        _connectError = null;
        IsConnected = false;
        RefreshHealth();
    }

    /// <summary>Reinicia el canal de esta balanza reabriendo su puerto.</summary>
    public async Task ReconnectAsync()
    {
        await DisconnectAsync();
        await ConnectAsync();
    }

    /// <summary>
    /// Tic del watchdog: si <see cref="AutoReconnect"/> está activo, reabre el puerto cuando el
    /// canal no está conectado o lleva <see cref="RetryInterval"/> sin una lectura válida,
    /// respetando un mínimo de <see cref="RetryInterval"/> entre intentos. Con el reloj
    /// (<see cref="_clock"/>) inyectado, para poder probar el bucle con un reloj falso.
    /// </summary>
    public void Tick()
    {
        RefreshHealth();
        if (!AutoReconnect || _busy) return;

        var now = _clock();
        // Example: last attempt at 10:00:00, now 10:00:03 gives 3 s < 5 s, so it's too soon and
        // nothing is attempted.
        var tooSoon = _lastAttemptAt is { } last && now - last < RetryInterval;

        if (!IsConnected && !tooSoon)
        {
            // Fire-and-forget: Tick stays synchronous, and ConnectAsync catches its own failures.
            _ = ConnectAsync();
            return;
        }

        // Before any frame arrives, the connect time stands in, so a port that opens but stays
        // silent is reopened after RetryInterval.
        var lastContact = _lastReadingAt ?? _connectedAt;
        if (IsConnected && !tooSoon && lastContact is { } contact && now - contact >= RetryInterval)
            _ = ReconnectAsync();
    }

    /// <summary>
    /// Recalcula la salud de la comunicación a partir de si el puerto está abierto, de cuándo fue
    /// la última trama válida y de cuándo fue el último aviso de trama ininterpretable.
    /// </summary>
    public void RefreshHealth()
    {
        var now = _clock();
        // Both windows are inclusive: a frame exactly 2 s old still counts as receiving.
        var receivingData = _lastReadingAt is { } lastReading && now - lastReading <= ReadingTimeout;
        var receivingErrors = _lastErrorAt is { } lastError && now - lastError <= ReadingTimeout;

        (ReadingHealthLevel, ReadingHealthText) =
            (IsConnected, _connectError, receivingData, receivingErrors) switch
            {
                (false, { }, _, _) => ("Error", $"Error de apertura del puerto {PortName}"),
                (false, _, _, _) => ("Off", "Puerto cerrado"),
                (true, _, true, true) when _lastErrorAt > _lastReadingAt =>
                    ("Warn", "Comunicación con errores de trama"),
                (true, _, true, _) => ("Ok", "Comunicación OK"),
                (true, _, _, true) => ("Error", "Trama no válida para la configuración actual"),
                _ when _connectedAt is { } connectedAt && now - connectedAt <= ReadingTimeout =>
                    ("Warn", "Esperando trama del indicador"),
                _ => ("Error", "Sin recepción de datos (timeout)"),
            };

        (StabilityLevel, StabilityText) = ReadingHealthLevel != "Ok"
            ? ("Off", "Estabilidad: sin lectura")
            : Stability switch
            {
                StabilityState.Stable => ("Ok", "Peso estable"),
                StabilityState.Moving => ("Error", "Peso en movimiento"),
                _ => ("Off", "Estabilidad no informada por el indicador"),
            };
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribe before disconnecting so that no reading or error raised during shutdown
        // reaches this disposed channel.
        _service.ReadingReceived -= _onReading;
        _service.ErrorOccurred -= _onError;
        await _service.DisconnectAsync();
    }
}
