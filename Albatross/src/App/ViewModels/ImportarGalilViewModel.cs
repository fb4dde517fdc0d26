/*
 * Runs one folder import at a time. ElegirCarpeta sets the source folder and clears earlier
 * results. ImportarCommand then runs GalilImportador on a new PesajeDbContext, adding progress
 * lines to Progreso and ending with a summary in Resumen. A CancellationTokenSource exists only
 * while a run is in progress and is what CancelarCommand cancels. The setters of
 * CarpetaSeleccionada and IsRunning refresh the command states, and importing requires the
 * EditarConfiguracion permission.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Albatross.Data.Migracion;

namespace Albatross.App.ViewModels;

/// <summary>
/// Estado de la pantalla de importación del Galil: elegir carpeta, importar con progreso y
/// mostrar el reporte final.
/// </summary>
public sealed class ImportarGalilViewModel : ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly Guid _userId;
    /// <summary>
    /// Non-null only while ImportarAsync is running; the ?. in the cancel lambda makes a press
    /// between runs do nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _carpetaSeleccionada;
    private bool _isRunning;
    private string _resumen = "";

    public ImportarGalilViewModel(Profile profile, Guid userId, Func<PesajeDbContext> createDbContext)
    {
        Profile = profile;
        _userId = userId;
        _createDbContext = createDbContext;

        ImportarCommand = new AsyncRelayCommand(ImportarAsync, () => CanImport && TieneCarpeta);
        CancelarCommand = new RelayCommand(() => _cts?.Cancel(), () => IsRunning);
    }

    public Profile Profile { get; }
    public bool CanImport => Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

    public ObservableCollection<string> Progreso { get; } = [];

    public string? CarpetaSeleccionada
    {
        get => _carpetaSeleccionada;
        private set
        {
            if (SetProperty(ref _carpetaSeleccionada, value))
            {
                // TieneCarpeta is derived from the folder, so its change and the import command
                // state are raised here.
                OnPropertyChanged(nameof(TieneCarpeta));
                (ImportarCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool TieneCarpeta => !string.IsNullOrWhiteSpace(CarpetaSeleccionada);

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (SetProperty(ref _isRunning, value))
            {
                (ImportarCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                // Asks WPF's CommandManager to re-evaluate command states, which covers
                // CancelarCommand since it gets no explicit raise here.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string Resumen
    {
        get => _resumen;
        private set => SetProperty(ref _resumen, value);
    }

    public ICommand ImportarCommand { get; }
    public ICommand CancelarCommand { get; }

    public void ElegirCarpeta(string ruta)
    {
        CarpetaSeleccionada = ruta;
        Resumen = "";
        Progreso.Clear();
    }

    private async Task ImportarAsync()
    {
        if (!CanImport)
        {
            Resumen = "No tenés permiso para importar datos.";
            return;
        }

        // Checked again at run time because the folder may have been removed after it was chosen.
        string carpeta = CarpetaSeleccionada ?? "";
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
        {
            Resumen = "Elegí una carpeta válida con los archivos exportados del Galil.";
            return;
        }

        _cts = new CancellationTokenSource();
        IsRunning = true;
        Resumen = "";
        Progreso.Clear();

        // Progress<T> captures the synchronization context where it is created, so importer
        // callbacks reach Progreso on the UI thread when this method starts there.
        var progreso = new Progress<string>(linea => Progreso.Add(linea));

        try
        {
            await using var db = _createDbContext();
            var reporte = await new GalilImportador(db)
                .ImportarAsync(carpeta, _userId, progreso, _cts.Token);

            Resumen = reporte.Resumen();
            // A cancelled run that returns normally is flagged by reporte.Cancelada; an exception,
            // including one thrown on cancellation, goes to the catch below.
            Progreso.Add(reporte.Cancelada ? "Cancelado." : "Listo.");
        }
        catch (Exception exception)
        {
            Resumen = $"La importación falló: {exception.Message}";
        }
        finally
        {
            // The finally block re-enables the buttons and releases the token source whether the
            // run succeeded, failed or was cancelled.
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
        }
    }
}
