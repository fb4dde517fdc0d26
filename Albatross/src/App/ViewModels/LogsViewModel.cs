/*
 * Shows recent error-log entries and a setting for sending error reports. Up to 200 entries are
 * loaded from the IErrorLog into the bound Entries collection, optionally filtered by the severity
 * typed into SeverityFilter. Loading happens once in the constructor and again on each
 * RefreshCommand. The send-reports toggle is saved through ConfiguracionTelemetria only when a
 * settings directory was supplied, and sets a status message saying the change takes effect on the
 * next app start.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.App.Telemetry;
using Albatross.Logging;

namespace Albatross.App.ViewModels;

public sealed class LogsViewModel : ObservableObject
{
    private readonly IErrorLog _errorLog;
    private readonly ConfiguracionTelemetria? _telemetria;
    private LogEntry? _selectedEntry;
    private bool _enviarErrores;

    public ObservableCollection<LogEntry> Entries { get; } = new();
    /// <summary>
    /// Raises no change notification and is read only inside Refresh, so editing it does not reload
    /// Entries until the refresh command runs.
    /// </summary>
    public string SeverityFilter { get; set; } = "";

    public LogEntry? SelectedEntry
    {
        get => _selectedEntry;
        set => SetProperty(ref _selectedEntry, value);
    }

    public ICommand RefreshCommand { get; }

    public LogsViewModel(IErrorLog errorLog, string? settingsDirectory = null)
    {
        _errorLog = errorLog;
        // With no settings directory there is no telemetry configuration, so EnviarErrores starts
        // false and later toggles are kept in memory but never saved.
        _telemetria = settingsDirectory is null ? null : new ConfiguracionTelemetria(settingsDirectory);
        _enviarErrores = _telemetria?.EnvioHabilitado ?? false;
        RefreshCommand = new RelayCommand(Refresh);
        Refresh();
    }

    // Se desactiva cuando no hay nada que habilitar/deshabilitar (no hay
    // carpeta de configuración) para que la fila no aparezca
    // habilitada sin poder llegar a usarla.
    public bool PuedeConfigurarEnvioErrores => _telemetria is not null;

    public bool EnviarErrores
    {
        get => _enviarErrores;
        set
        {
            // Saving and the status message happen only when SetProperty reports that the value
            // changed, so setting the same value again writes nothing.
            if (SetProperty(ref _enviarErrores, value) && _telemetria is not null)
            {
                _telemetria.Guardar(value);
                EstadoEnvio = value
                    ? "Activado. Empezará a enviar informes de error en el próximo inicio de la app."
                    : "Desactivado. Dejará de enviar informes de error en el próximo inicio de la app.";
            }
        }
    }

    private string _estadoEnvio = "";
    public string EstadoEnvio
    {
        get => _estadoEnvio;
        private set => SetProperty(ref _estadoEnvio, value);
    }

    private void Refresh()
    {
        // The match is exact after trimming: " Error " maps to Error, but "error" or an empty
        // filter yields null, which is passed to ReadRecent as no severity.
        LogSeverity? severity = SeverityFilter.Trim() switch
        {
            "Info" => LogSeverity.Info,
            "Warning" => LogSeverity.Warning,
            "Error" => LogSeverity.Error,
            "Critical" => LogSeverity.Critical,
            _ => null,
        };

        Entries.Clear();
        foreach (var entry in _errorLog.ReadRecent(200, severity))
            Entries.Add(entry);
        // The selection is cleared because the previously selected entry is no longer in the
        // rebuilt list.
        SelectedEntry = null;
    }
}
