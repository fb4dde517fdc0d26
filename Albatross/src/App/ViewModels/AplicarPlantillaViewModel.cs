/*
 * Lists the available templates with each one's applied state, read from local history, and
 * applies the selected template. LoadAsync reads the template source and the PlantillasAplicadas
 * table, keyed by template id, builds one row per available template, then raises change
 * notifications for the empty and non-empty flags. AplicarAsync checks the permission and
 * selection again, looks the template up by id, runs AplicadorPlantilla on a new DbContext and
 * reloads so the state shows the new history. Each operation creates and disposes its own
 * DbContext through the factory.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Albatross.App.Mvvm;
using Albatross.App.Plantillas;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Pestaña «Plantillas» de Administración: lista las <see cref="PlantillaCatalog"/> con estado
/// * (aplicada/pendiente — lee el historial <see cref="PlantillaAplicada"/>) y deja aplicar la
/// seleccionada (<see cref="AplicadorPlantilla"/>).
/// </summary>
public sealed class AplicarPlantillaViewModel : ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly string _settingsDirectory;
    private readonly Func<IReadOnlyList<Plantilla>> _plantillasSource;

    private string _statusMessage = "";
    private PlantillaRow? _selectedPlantilla;

    public AplicarPlantillaViewModel(
        Profile profile,
        Func<PesajeDbContext> createDbContext,
        string settingsDirectory,
        Func<IReadOnlyList<Plantilla>>? plantillasSource = null)
    {
        Profile = profile;
        _createDbContext = createDbContext;
        _settingsDirectory = settingsDirectory;
        // With no injected source, the embedded catalog is used.
        _plantillasSource = plantillasSource ?? PlantillaCatalog.Disponibles;

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // AplicarAsync repeats these checks itself.
        AplicarCommand = new AsyncRelayCommand(AplicarAsync, () => CanAplicar && SelectedPlantilla is not null);
    }

    public Profile Profile { get; }

    public bool CanAplicar => Profile.HasPermission(Core.Security.PermissionCatalog.EditarConfiguracion);

    public ObservableCollection<PlantillaRow> Plantillas { get; } = [];

    public PlantillaRow? SelectedPlantilla
    {
        get => _selectedPlantilla;
        set => SetProperty(ref _selectedPlantilla, value);
    }

    /// <summary>
    /// Computed from the collection and not raised when it changes; LoadAsync raises both flags
    /// after rebuilding the list.
    /// </summary>
    public bool HayPlantillas => Plantillas.Count > 0;

    public bool NoHayPlantillas => Plantillas.Count == 0;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand LoadCommand { get; }

    public ICommand AplicarCommand { get; }

    /// <summary>Funciona offline — el catálogo es embebido y el historial es local.</summary>
    public async Task LoadAsync()
    {
        var disponibles = _plantillasSource();
        await using var db = _createDbContext();
        // Maps template id to its last applied version. ToDictionaryAsync throws if two history
        // rows share a PlantillaId.
        var aplicadas = await db.PlantillasAplicadas
            .ToDictionaryAsync(p => p.PlantillaId, p => p.Version);

        Plantillas.Clear();
        foreach (var plantilla in disponibles)
        {
            string estado;
            if (aplicadas.TryGetValue(plantilla.Id, out var version))
            {
                // For example, applied v2 with catalog v3 gives "Aplicada v2 — hay v3". Applied v3
                // or higher gives "Aplicada (v3)".
                estado = version >= plantilla.Version
                    ? $"Aplicada (v{version})"
                    : $"Aplicada v{version} — hay v{plantilla.Version}";
            }
            else
            {
                estado = "No aplicada";
            }

            Plantillas.Add(new PlantillaRow(
                plantilla.Id,
                plantilla.Nombre,
                plantilla.Version,
                estado,
                plantilla.ModulosEsperados is { Length: > 0 } m ? string.Join(", ", m) : ""));
        }

        OnPropertyChanged(nameof(HayPlantillas));
        OnPropertyChanged(nameof(NoHayPlantillas));
    }

    private async Task AplicarAsync()
    {
        if (!CanAplicar)
        {
            StatusMessage = "Permiso insuficiente para aplicar plantillas.";
            return;
        }
        if (SelectedPlantilla is not { } row)
        {
            return;
        }

        // Looks the row up again in the source by id rather than trusting the loaded row, so a
        // template removed since the last load is caught here.
        var plantilla = _plantillasSource().FirstOrDefault(p => p.Id == row.Id);
        if (plantilla is null)
        {
            StatusMessage = "La plantilla ya no está disponible.";
            // Reloads so the removed template's row disappears.
            await LoadAsync();
            return;
        }

        try
        {
            await using var db = _createDbContext();
            var r = await AplicadorPlantilla.AplicarAsync(plantilla, db, _settingsDirectory);
            StatusMessage = $"Plantilla \"{plantilla.Nombre}\" aplicada. {r.Resumen}";
            // Reloads so the row's state shows the version just applied.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Any failure only sets the message; the list is not reloaded.
            StatusMessage = $"No se pudo aplicar la plantilla: {ex.Message}";
        }
    }
}
