/*
 * Drives the scale connection screen. It holds one or two ScaleOption entries, each with its own
 * IndicatorConnectionSettings, and mirrors the selected one into a flat set of bindable fields.
 * CurrentSettings builds a settings record from those fields and LoadFrom writes one back, so any
 * switch of scale or scale count first stores the fields into the scale being left. Presets join a
 * manual entry, custom presets from CustomIndicatorPresetStore and the built-in IndicatorPresets
 * catalog, and picking a real one overlays it on the fields. Monitoring opens a transport from the
 * current fields and appends each received chunk as a hex and printable-text line, marshalled
 * through the injected UI callback.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Text;
using System.Windows.Input;

using Albatross.App.Comm;
using Albatross.App.Mvvm;
using Albatross.Comm.Transport;

namespace Albatross.App.ViewModels;

/// <summary>
/// Monitor de comunicaciones de la interfaz de balancín:
/// elegir puerto, visualizar la trama cruda recibida hex + texto, y cargar un
/// modelo conocido como punto de partida. Pensado para conectar la balanza
/// real por primera vez — abrir el puerto con los parámetros por omisión y
/// ajustar lo que no cuadre hasta que el peso se lea bien.
/// </summary>
public sealed class ConnectionSetupViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Cap on RawLines; once it is exceeded, the oldest lines are dropped first.
    /// </summary>
    private const int MaxRawLines = 300;

    private readonly string _settingsDirectory;
    /// <summary>
    /// Every transport event handler that changes bound state runs through this caller-supplied
    /// callback.
    /// </summary>
    private readonly Action<Action> _invokeOnUiThread;
    /// <summary>
    /// Defaults to SerialPortTransport; the caller can pass a factory that builds another
    /// ITransport.
    /// </summary>
    private readonly Func<SerialPortOptions, ITransport> _transportFactory;

    /// <summary>
    /// Set only after OpenAsync succeeds, and cleared when monitoring stops.
    /// </summary>
    private ITransport? _transport;

    /// <summary>Los puertos serie del PC, en orden natural: COM1, COM2, …, COM10, COM11 (no el orden de texto de SerialPort.GetPortNames(), que pone COM10 antes que COM2).</summary>
    public IReadOnlyList<string> AvailablePorts { get; } =
        SerialPort.GetPortNames()
            .Distinct()
            .OrderBy(p => p.Length)
            .ThenBy(p => p, StringComparer.Ordinal)
            .ToList();

    public IReadOnlyList<int> BaudRateOptions { get; } = [600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];
    public IReadOnlyList<int> DataBitsOptions { get; } = [7, 8];
    public IReadOnlyList<string> ParityOptions { get; } = ["None", "Even", "Odd"];
    public IReadOnlyList<int> StopBitsOptions { get; } = [1, 2];
    public IReadOnlyList<string> EndSequenceOptions { get; } = ["CR", "LF", "CRLF", "ETX"];
    /// <summary>
    /// Shares the start-byte choices defined by IndicatorConnectionSettings.
    /// </summary>
    public IReadOnlyList<string> StartByteOptions { get; } = IndicatorConnectionSettings.StartByteOptions;

    public ObservableCollection<string> RawLines { get; } = new();

    /// <summary>
    /// Lista de balanzas configuradas. Una sola para ingreso y egreso (por
    /// omisión) o dos, una por ingreso y otra por egreso. Cada una tiene su
    /// propio puerto e indicador; el rol se elige al operar.
    /// </summary>
    public ObservableCollection<ScaleOption> ScaleOptions { get; } = new();

    /// <summary>Nombre bajo el que se guarda la única balanza por omisión.</summary>
    public const string SingleScaleName = "Balanza";

    /// <summary>Nombres bajo los que se guardan las dos balanzas cuando se separan.</summary>
    public const string EntryScaleName = "Balanza de ingreso";

    public const string ExitScaleName = "Balanza de egreso";

    /// <summary>
    /// Only a true value acts and false is ignored, so this property and IsTwoScales behave as a
    /// pair of exclusive choices.
    /// </summary>
    public bool IsSingleScale
    {
        get => ScaleOptions.Count == 1;
        set
        {
            if (value)
            {
                SetScaleCount(1);
            }
        }
    }

    public bool IsTwoScales
    {
        get => ScaleOptions.Count == 2;
        set
        {
            if (value)
            {
                SetScaleCount(2);
            }
        }
    }

    /// <summary>
    /// Pasa de una balanza a dos o viceversa. Al agregar, la segunda arranca
    /// con un puerto distinto y la configuración de indicador por omisión.
    /// </summary>
    private void SetScaleCount(int count)
    {
        // Asking for the current count changes nothing and leaves the status message as it is.
        if (ScaleOptions.Count == count)
        {
            return;
        }
        // Stores the form into the scale on screen before the list changes, so its edits are kept
        // if it stays in the list.
        _selectedScale.Settings = CurrentSettings();

        if (count == 2)
        {
            // The existing scale becomes the entry scale. The new exit scale gets the next id that
            // the store computes from the current definitions.
            ScaleOptions[0].Name = EntryScaleName;
            ScaleOptions[0].Role = ScaleRole.Ingreso;
            string id = ScaleConfigurationStore.NextId(ScaleOptions.Select(o => o.ToDefinition()));
            // Takes the first listed port that differs from the first scale's port. With COM1 and
            // COM3 and the first scale on COM1, this gives COM3. With no other port, it falls back
            // to COM2.
            string port = AvailablePorts.FirstOrDefault(p => p != ScaleOptions[0].Settings.PortName) ?? "COM2";
            ScaleOptions.Add(new ScaleOption(new ScaleDefinition(id, ExitScaleName, ScaleRole.Egreso,
                IndicatorConnectionSettings.Default with { PortName = port })));
            StatusMessage = "Configure el puerto e indicador de la balanza de egreso y guarde.";
        }
        else
        {
            // Removes from the end, so the first scale is the one kept; it is renamed to the
            // single name with role Ambas.
            while (ScaleOptions.Count > 1)
            {
                ScaleOptions.RemoveAt(ScaleOptions.Count - 1);
            }
            ScaleOptions[0].Name = SingleScaleName;
            ScaleOptions[0].Role = ScaleRole.Ambas;
            StatusMessage = "Una sola balanza para ingreso y egreso. Guarde para confirmar.";
        }

        // When the shown scale was removed, the form switches to the first one. The backing field
        // is set directly because the current fields were already stored at the start.
        if (!ScaleOptions.Contains(_selectedScale))
        {
            _selectedScale = ScaleOptions[0];
            OnPropertyChanged(nameof(SelectedScale));
            ShowScale(_selectedScale);
        }
        // Both flags depend on Count, so both are raised after any change.
        OnPropertyChanged(nameof(IsSingleScale));
        OnPropertyChanged(nameof(IsTwoScales));
    }

    /// <summary>
    /// The constructor sets this to the first loaded scale, and the setter refuses null, so it
    /// always refers to a scale.
    /// </summary>
    private ScaleOption _selectedScale;

    public ScaleOption SelectedScale
    {
        get => _selectedScale;
        set
        {
            // A null from the view, or the same scale again, is ignored.
            if (value is null || value == _selectedScale)
            {
                return;
            }
            // Stores the edits into the scale being left before the fields are replaced.
            _selectedScale.Settings = CurrentSettings();
            _selectedScale = value;
            OnPropertyChanged();
            ShowScale(value);
        }
    }

    private void ShowScale(ScaleOption scale)
    {
        LoadFrom(scale.Settings);
        // Matches by id, skipping ManualPreset, whose id is empty; a null or unknown PresetId
        // falls back to manual. The field is set directly so the SelectedPreset setter does not
        // apply the preset again over the scale's saved values.
        _selectedPreset = Presets.FirstOrDefault(p => p != ManualPreset && p.Id == scale.Settings.PresetId)
            ?? ManualPreset;
        OnPropertyChanged(nameof(SelectedPreset));
        OnPropertyChanged(nameof(PresetDescription));
    }

    /// <summary>Modelo manual: no usa ninguno de los modelos conocidos, los parámetros se definen a mano según el monitor.</summary>
    public static IndicatorPreset ManualPreset { get; } = new(
        Id: "",
        Name: "Personalizado (configuración manual)",
        Models: "",
        Notes: "Configuración manual: definir los parámetros según la trama observada en el monitor.",
        BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR",
        StartByte: null, GrossStart: 0, GrossLength: 6, DecimalPointChar: null,
        ImpliedDecimalDigits: 0, UseDelimitedFraming: true, FixedFrameLength: 16,
        StatusPosition: null, StatusMotionChars: null,
        StatusBit: null, StatusBitMeansStable: false);

    /// <summary>El primero es siempre la opción manual (sin modelo aplicado); cambiar a un modelo real carga toda su configuración por encima, sin perder el puerto del equipo.</summary>
    public ObservableCollection<IndicatorPreset> Presets { get; }

    /// <summary>
    /// Name typed for SaveAsPreset; it is cleared after a successful save.
    /// </summary>
    private string _newPresetName = "";

    public string NewPresetName
    {
        get => _newPresetName;
        set => SetProperty(ref _newPresetName, value);
    }

    private IndicatorPreset _selectedPreset = ManualPreset;

    public IndicatorPreset SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Null maps to ManualPreset, and selecting the preset already chosen returns without
            // applying anything.
            if (!SetProperty(ref _selectedPreset, value ?? ManualPreset))
            {
                return;
            }
            // Choosing manual leaves the fields as they are; only a real preset rewrites them,
            // overlaid on the current settings.
            if (_selectedPreset != ManualPreset)
            {
                LoadFrom(_selectedPreset.ApplyTo(CurrentSettings()));
            }
            OnPropertyChanged(nameof(PresetDescription));
        }
    }

    /// <summary>
    /// The manual entry shows only its notes, and a real preset adds its model list above them.
    /// </summary>
    public string PresetDescription => _selectedPreset == ManualPreset
        ? _selectedPreset.Notes
        : $"Modelos: {_selectedPreset.Models}\n\n{_selectedPreset.Notes}";

    private string _portName = "";

    public string PortName
    {
        get => _portName;
        set => SetProperty(ref _portName, value);
    }

    private int _baudRate;

    public int BaudRate
    {
        get => _baudRate;
        set => SetProperty(ref _baudRate, value);
    }

    private int _dataBits;

    public int DataBits
    {
        get => _dataBits;
        set => SetProperty(ref _dataBits, value);
    }

    private string _parity = "None";

    public string Parity
    {
        get => _parity;
        set => SetProperty(ref _parity, value);
    }

    private int _stopBits;

    public int StopBits
    {
        get => _stopBits;
        set => SetProperty(ref _stopBits, value);
    }

    private bool _useDelimitedFraming;

    public bool UseDelimitedFraming
    {
        get => _useDelimitedFraming;
        set => SetProperty(ref _useDelimitedFraming, value);
    }

    private int _fixedFrameLength;

    public int FixedFrameLength
    {
        get => _fixedFrameLength;
        set => SetProperty(ref _fixedFrameLength, value);
    }

    private string _endSequence = "CR";

    public string EndSequence
    {
        get => _endSequence;
        set => SetProperty(ref _endSequence, value);
    }

    private string _startByte = "";

    public string StartByte
    {
        get => _startByte;
        // Null is stored as empty text, and CurrentSettings turns empty back into null.
        set => SetProperty(ref _startByte, value ?? "");
    }

    private int _grossStart;

    public int GrossStart
    {
        get => _grossStart;
        set => SetProperty(ref _grossStart, value);
    }

    private int _grossLength;

    public int GrossLength
    {
        get => _grossLength;
        set => SetProperty(ref _grossLength, value);
    }

    private string _decimalPointChar = "";

    public string DecimalPointChar
    {
        get => _decimalPointChar;
        set => SetProperty(ref _decimalPointChar, value);
    }

    private int _impliedDecimalDigits;

    public int ImpliedDecimalDigits
    {
        get => _impliedDecimalDigits;
        set => SetProperty(ref _impliedDecimalDigits, value);
    }

    private int? _statusPosition;

    public int? StatusPosition
    {
        get => _statusPosition;
        set => SetProperty(ref _statusPosition, value);
    }

    private string? _statusMotionChars;

    public string? StatusMotionChars
    {
        get => _statusMotionChars;
        set => SetProperty(ref _statusMotionChars, value);
    }

    private int? _statusBit;

    public int? StatusBit
    {
        get => _statusBit;
        set => SetProperty(ref _statusBit, value);
    }

    private bool _statusBitMeansStable;

    public bool StatusBitMeansStable
    {
        get => _statusBitMeansStable;
        set => SetProperty(ref _statusBitMeansStable, value);
    }

    private bool _isMonitoring;

    public bool IsMonitoring
    {
        get => _isMonitoring;
        private set
        {
            // Both commands' enabled state depends on this flag, so they are told to query it
            // again.
            if (SetProperty(ref _isMonitoring, value))
            {
                ((AsyncRelayCommand)StartMonitoringCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)StopMonitoringCommand).RaiseCanExecuteChanged();
            }
        }
    }

    private string _statusMessage = "Puerto cerrado.";

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand StartMonitoringCommand { get; }
    public ICommand StopMonitoringCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsPresetCommand { get; }
    public ICommand ClearRawLinesCommand { get; }

    public ConnectionSetupViewModel(
        string settingsDirectory,
        Action<Action> invokeOnUiThread,
        Func<SerialPortOptions, ITransport>? transportFactory = null)
    {
        _settingsDirectory = settingsDirectory;
        _invokeOnUiThread = invokeOnUiThread;
        // Without a factory, each monitoring session opens a SerialPortTransport.
        _transportFactory = transportFactory ?? (options => new SerialPortTransport(options));

        // This order fixes the list: manual first, then custom presets, then the built-in catalog.
        // SaveAsPreset inserts new custom presets at index 1, right after manual.
        var presets = new ObservableCollection<IndicatorPreset> { ManualPreset };
        foreach (IndicatorPreset custom in CustomIndicatorPresetStore.Load(settingsDirectory))
        {
            presets.Add(custom);
        }
        foreach (IndicatorPreset preset in IndicatorPresets.All)
        {
            presets.Add(preset);
        }
        Presets = presets;

        // At most two stored scales are used. ScaleOptions[0] below requires the store to return
        // at least one definition.
        foreach (ScaleDefinition scale in ScaleConfigurationStore.Load(settingsDirectory).Take(2))
        {
            ScaleOptions.Add(new ScaleOption(scale));
        }
        _selectedScale = ScaleOptions[0];
        // Fills the form and the preset choice from the first scale.
        ShowScale(_selectedScale);

        // Start is enabled only while not monitoring, and Stop only while monitoring.
        StartMonitoringCommand = new AsyncRelayCommand(StartMonitoringAsync, () => !IsMonitoring);
        StopMonitoringCommand = new AsyncRelayCommand(StopMonitoringAsync, () => IsMonitoring);
        SaveCommand = new RelayCommand(Save);
        SaveAsPresetCommand = new RelayCommand(SaveAsPreset);
        ClearRawLinesCommand = new RelayCommand(() => RawLines.Clear());
    }

    private async Task StartMonitoringAsync()
    {
        try
        {
            // The port options are read once, when the port opens; later edits to the fields are
            // not passed to this transport.
            ITransport transport = _transportFactory(CurrentSettings().ToSerialPortOptions());
            // Handlers are attached before OpenAsync, so data is handled from the moment the port
            // opens.
            transport.DataReceived += (_, data) => _invokeOnUiThread(() => AppendRawLine(data));
            transport.TransportError += (_, ex) => _invokeOnUiThread(() => StatusMessage = "Error: " + ex.Message);
            await transport.OpenAsync();
            // Stored only after a successful open. On failure the catch reports the error and
            // IsMonitoring stays false.
            _transport = transport;
            IsMonitoring = true;
            StatusMessage = $"Monitoreando {PortName}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo abrir el puerto: " + ex.Message;
        }
    }

    private async Task StopMonitoringAsync()
    {
        // Also runs when nothing is open, as from DisposeAsync; it then only resets the flag and
        // the message.
        if (_transport is not null)
        {
            await _transport.DisposeAsync();
            _transport = null;
        }
        IsMonitoring = false;
        StatusMessage = "Monitoreo detenido. Puerto cerrado.";
    }

    private void AppendRawLine(ReadOnlyMemory<byte> data)
    {
        // Each received chunk becomes one line. For example, bytes 0x31 0x32 0x0D give HEX 31320D
        // and TEXTO 12·.
        string hex = Convert.ToHexString(data.Span);
        string text = ToPrintableAscii(data.Span);
        RawLines.Add($"[{DateTime.Now:HH:mm:ss.fff}]  HEX: {hex}   TEXTO: {text}");
        // Trims from the front so the list keeps the newest MaxRawLines entries.
        while (RawLines.Count > MaxRawLines)
        {
            RawLines.RemoveAt(0);
        }
    }

    private static string ToPrintableAscii(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder(data.Length);
        foreach (byte b in data)
        {
            // Only bytes 32 to 126 are shown as characters, and any other byte becomes a middle
            // dot.
            sb.Append(b is >= 32 and < 127 ? (char)b : '·');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Empty start byte and motion chars become null, and PresetId is null while the manual entry
    /// is selected.
    /// </summary>
    private IndicatorConnectionSettings CurrentSettings() => new(
        PortName: PortName,
        BaudRate: BaudRate,
        UseDelimitedFraming: UseDelimitedFraming,
        FixedFrameLength: FixedFrameLength,
        EndSequence: EndSequence,
        GrossStart: GrossStart,
        GrossLength: GrossLength,
        DecimalPointChar: DecimalPointChar,
        ImpliedDecimalDigits: ImpliedDecimalDigits,
        DataBits: DataBits,
        Parity: Parity,
        StopBits: StopBits,
        StartByte: string.IsNullOrEmpty(StartByte) ? null : StartByte,
        PresetId: _selectedPreset == ManualPreset ? null : _selectedPreset.Id,
        StatusPosition: StatusPosition,
        StatusMotionChars: string.IsNullOrEmpty(StatusMotionChars) ? null : StatusMotionChars,
        StatusBit: StatusBit,
        StatusBitMeansStable: StatusBitMeansStable);

    /// <summary>
    /// Each value goes through its property so bindings refresh; the selected preset is not touched
    /// here.
    /// </summary>
    private void LoadFrom(IndicatorConnectionSettings settings)
    {
        PortName = settings.PortName;
        BaudRate = settings.BaudRate;
        DataBits = settings.DataBits;
        Parity = settings.Parity;
        StopBits = settings.StopBits;
        UseDelimitedFraming = settings.UseDelimitedFraming;
        FixedFrameLength = settings.FixedFrameLength;
        EndSequence = settings.EndSequence;
        StartByte = settings.StartByte ?? "";
        GrossStart = settings.GrossStart;
        GrossLength = settings.GrossLength;
        DecimalPointChar = settings.DecimalPointChar;
        ImpliedDecimalDigits = settings.ImpliedDecimalDigits;
        StatusPosition = settings.StatusPosition;
        StatusMotionChars = settings.StatusMotionChars;
        StatusBit = settings.StatusBit;
        StatusBitMeansStable = settings.StatusBitMeansStable;
    }

    private void SaveAsPreset()
    {
        // A blank name stops here, so nothing is stored.
        if (string.IsNullOrWhiteSpace(NewPresetName))
        {
            StatusMessage = "Ingrese un nombre para el indicador personalizado.";
            return;
        }
        IndicatorPreset preset = IndicatorPreset.FromSettings(NewPresetName, CurrentSettings());
        // Persists the preset to the custom store before the list shown on screen is updated.
        CustomIndicatorPresetStore.Upsert(_settingsDirectory, preset);

        // Si ya existe uno con el mismo identificador (aunque cambie de mayúsculas),
        // se actualiza en su lugar; si no, queda antes del catálogo de
        // modelos conocidos (después de "Personalizado (configuración
        // manual)", que sigue siendo la primera opción).
        IndicatorPreset? existing = Presets.FirstOrDefault(
            p => string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Replaces the match at the same position in the list.
            Presets[Presets.IndexOf(existing)] = preset;
        }
        else
        {
            Presets.Insert(1, preset);
        }

        // Going through the setter applies the preset to the fields, so the Save that follows
        // records its id as PresetId.
        SelectedPreset = preset;
        // Save writes every scale; its status message is then overwritten by the one below.
        Save();
        StatusMessage = $"Indicador \"{NewPresetName.Trim()}\" guardado y aplicado.";
        NewPresetName = "";
    }

    private void Save()
    {
        // Writes the form into the scale on screen. The other scales keep the settings stored when
        // they were left.
        _selectedScale.Settings = CurrentSettings();
        ScaleConfigurationStore.Save(_settingsDirectory, ScaleOptions.Select(o => o.ToDefinition()).ToList());
        StatusMessage = ScaleOptions.Count == 1
            ? "Configuración guardada."
            : $"Configuración de {ScaleOptions.Count} balanzas guardada.";
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing closes any open transport by stopping monitoring.
        await StopMonitoringAsync();
    }
}
