/*
 * Backs the vehicle master screen. LoadAsync rebuilds the Vehiculos rows from the database,
 * ordered by plate. BeginAdd, BeginNuevaTara and AbrirParaPatenteAsync set _editingId and the form
 * fields before opening the panel. SaveAsync then reads _editingId to decide between adding a tare
 * to an existing vehicle and creating a new one. On success it closes the panel and reloads. Each
 * database operation opens and disposes its own context from the injected factory.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Albatross.App.Audit;
using Albatross.App.Mvvm;
using Albatross.Core.Audit;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Vehiculos;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Registro maestro de vehículos: alta manual de patentes y carga de <see cref="TaraRegistrada"/>.
/// Escribir taras manualmente requiere el permiso <see cref="PermissionCatalog.EscribirTaraManual"/>.
/// </summary>
public sealed class VehiculosViewModel : ObservableObject
{
    /// <summary>
    /// Captured once at construction; it is passed to RegistrarTara as the user who recorded each
    /// tare.
    /// </summary>
    private readonly Guid _userId;
    private readonly Func<PesajeDbContext> _createDbContext;
    /// <summary>
    /// Optional; when null, ToggleActiveAsync changes the vehicle but writes no audit entry.
    /// </summary>
    private readonly AuditLog? _audit;
    /// <summary>
    /// Supplies the timestamp for each tare; the constructor falls back to DateTimeOffset.Now when
    /// none is given.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    private bool _isPanelOpen;
    private string _formPlate = "";
    private string _formTara = "";
    private string _statusMessage = "";

    /// <summary>Id del vehículo a editar; <c>null</c> = alta de uno nuevo.</summary>
    private Guid? _editingId;

    public Profile Profile { get; }

    /// <summary>Puede cargar taras a mano (permiso <see cref="PermissionCatalog.EscribirTaraManual"/>).</summary>
    public bool CanEdit => Profile.HasPermission(PermissionCatalog.EscribirTaraManual);

    /// <summary>Para bindear <c>IsReadOnly</c> de las cajas (un DataTrigger no puede negar un bool).</summary>
    public bool CannotEdit => !CanEdit;

    /// <summary>Panel de alta o "nueva tara" abierto.</summary>
    public bool IsPanelOpen
    {
        get => _isPanelOpen;
        private set => SetProperty(ref _isPanelOpen, value);
    }

    /// <summary>Título del panel según la acción.</summary>
    public string PanelTitle => _editingId is null ? "Nuevo vehículo" : "Cargar nueva tara";

    /// <summary>La patente no se edita en "nueva tara": el registro es el mismo vehículo.</summary>
    public string FormPlate
    {
        get => _formPlate;
        set => SetProperty(ref _formPlate, value);
    }

    public string FormTara
    {
        get => _formTara;
        set => SetProperty(ref _formTara, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ObservableCollection<VehiculoRow> Vehiculos { get; } = [];

    public ICommand LoadCommand { get; }
    public ICommand BeginAddCommand { get; }
    public ICommand BeginNuevaTaraCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ToggleActiveCommand { get; }

    public VehiculosViewModel(
        User user,
        Profile profile,
        Func<PesajeDbContext> createDbContext,
        Func<DateTimeOffset>? clock = null,
        AuditLog? audit = null)
    {
        _userId = user.Id;
        Profile = profile;
        _createDbContext = createDbContext;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _audit = audit;

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // The editing commands use CanEdit as their can-execute check, while LoadCommand and
        // CancelCommand are always available.
        BeginAddCommand = new RelayCommand(BeginAdd, () => CanEdit);
        BeginNuevaTaraCommand = new RelayCommand<VehiculoRow>(BeginNuevaTara, _ => CanEdit);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit);
        CancelCommand = new RelayCommand(ClosePanel);
        ToggleActiveCommand = new AsyncRelayCommand<VehiculoRow>(ToggleActiveAsync, _ => CanEdit);
    }

    public async Task LoadAsync()
    {
        await using var db = _createDbContext();
        // Taras are included so each vehicle's tares are loaded before the context is disposed at
        // the end of the method.
        var vehiculos = await db.Vehiculos.Include(v => v.Taras).OrderBy(v => v.Plate).ToListAsync();

        // The list is replaced wholesale on every load, so row objects taken from an earlier load
        // are no longer in the collection.
        Vehiculos.Clear();
        foreach (var vehiculo in vehiculos)
        {
            Vehiculos.Add(VehiculoRow.From(vehiculo));
        }
    }

    /// <summary>
    /// Abre el panel para cargar la tara de <paramref name="patente"/>: si el vehículo ya existe,
    /// el panel es una "nueva tara" sobre él; si no, es un alta precargada con la patente para completar.
    /// </summary>
    public async Task AbrirParaPatenteAsync(string patente)
    {
        // A null key skips the lookup, and the panel opens as a new-vehicle entry holding the
        // trimmed input. When a match exists, FormPlate shows the stored plate rather than the
        // typed text.
        var key = Weighing.NormalizePlateKey(patente);
        Vehiculo? existente = null;
        if (key is not null)
        {
            await using var db = _createDbContext();
            existente = await db.Vehiculos.FirstOrDefaultAsync(v => v.PlateKey == key);
        }

        _editingId = existente?.Id;
        FormPlate = existente?.Plate ?? patente.Trim();
        FormTara = "";
        StatusMessage = "";
        // PanelTitle and IsPlateReadOnly are computed from _editingId, which is a plain field, so
        // they must be announced explicitly before the panel is shown.
        RaisePanelChanged();
        IsPanelOpen = true;
    }

    private void BeginAdd()
    {
        _editingId = null;
        FormPlate = "";
        FormTara = "";
        StatusMessage = "";
        RaisePanelChanged();
        IsPanelOpen = true;
    }

    private void BeginNuevaTara(VehiculoRow? row)
    {
        // A command invoked without a row leaves the panel closed and unchanged.
        if (row is null)
        {
            return;
        }

        _editingId = row.Id;
        FormPlate = row.Plate;
        FormTara = "";
        StatusMessage = "";
        RaisePanelChanged();
        IsPanelOpen = true;
    }

    private void RaisePanelChanged()
    {
        OnPropertyChanged(nameof(PanelTitle));
        OnPropertyChanged(nameof(IsPlateReadOnly));
    }

    /// <summary>"Nueva tara": la patente queda fija.</summary>
    public bool IsPlateReadOnly => _editingId is not null;

    public async Task SaveAsync()
    {
        if (!CanEdit)
        {
            StatusMessage = "Permiso insuficiente para cargar taras a mano.";
            return;
        }

        // Unparsable text, zero and negative values are rejected here before any database access,
        // for example "0" or "-5".
        if (!decimal.TryParse(FormTara, out var tara) || tara <= 0)
        {
            StatusMessage = "Ingresá una tara válida (mayor a cero).";
            return;
        }

        try
        {
            await using var db = _createDbContext();
            // In tare mode the vehicle is reloaded by id together with its tares; in new-vehicle
            // mode this stays null.
            Vehiculo? vehiculo = _editingId is { } editingId
                ? await db.Vehiculos.Include(v => v.Taras).FirstOrDefaultAsync(v => v.Id == editingId)
                : null;

            // The vehicle was removed after the panel opened, so the panel closes and the list is
            // refreshed instead of recreating it.
            if (vehiculo is null && _editingId is not null)
            {
                StatusMessage = "El vehículo ya no existe.";
                ClosePanel();
                await LoadAsync();
                return;
            }

            if (vehiculo is null)
            {
                var key = Weighing.NormalizePlateKey(FormPlate);
                if (key is null)
                {
                    StatusMessage = "Ingresá la patente del vehículo.";
                    return;
                }

                // This duplicate check does not filter on IsActive, so an inactive vehicle with
                // the same plate key also blocks the new entry.
                if (await db.Vehiculos.FirstOrDefaultAsync(v => v.PlateKey == key) is not null)
                {
                    StatusMessage = $"La patente {FormPlate} ya está registrada — usá \"Cargar tara\" en esa fila.";
                    return;
                }

                vehiculo = Vehiculo.Create(FormPlate);
                db.Vehiculos.Add(vehiculo);
            }

            // The tare in force is read before RegistrarTara, so the comparison below uses the
            // value from before this save.
            var taraAnterior = vehiculo.TaraVigente is { } vigente ? vigente.TaraKg : (decimal?)null;
            vehiculo.RegistrarTara(tara, _userId, _clock());
            await db.SaveChangesAsync();

            var mensaje = $"Tara guardada: {tara:0.##} kg.";
            // The warning fires only when there is a positive previous tare and the change exceeds
            // 15% of it. With a previous tare of 10000 kg, a new 11600 differs by 1600 and warns,
            // while 11500 differs by exactly 1500 and does not.
            if (taraAnterior is > 0 and var anterior && Math.Abs(tara - anterior) > anterior * 0.15m)
            {
                mensaje = $"Tara guardada ({tara:0.##} kg) — atención: difiere bastante de la anterior ({anterior:0.##} kg).";
            }

            StatusMessage = mensaje;
            // The panel closes only on a successful save; every validation message above keeps it
            // open for correction.
            ClosePanel();
            await LoadAsync();
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException becomes a status message and leaves the panel open; other
            // exceptions propagate to the caller.
            StatusMessage = $"No se pudo guardar: {ex.Message}";
        }
    }

    /// <summary>Alterna el estado activo del vehículo y lo registra en la auditoría.</summary>
    private async Task ToggleActiveAsync(VehiculoRow? row)
    {
        // CanEdit is checked again here because the method can be reached without going through
        // the command's can-execute check.
        if (row is null || !CanEdit)
        {
            return;
        }

        await using var db = _createDbContext();
        // When the vehicle no longer exists, nothing is saved, audited or reloaded.
        var vehiculo = await db.Vehiculos.FirstOrDefaultAsync(v => v.Id == row.Id);
        if (vehiculo is not null)
        {
            if (vehiculo.IsActive)
            {
                vehiculo.Desactivar();
            }
            else
            {
                vehiculo.Activar();
            }

            // The change is saved before auditing, so an entry is written only for a persisted
            // toggle, and IsActive already holds the new state.
            await db.SaveChangesAsync();
            if (_audit is not null)
            {
                // Reactivations are logged under Alta and deactivations under Baja.
                await _audit.RegistrarAsync(
                    vehiculo.IsActive ? AuditCategoria.Alta : AuditCategoria.Baja,
                    (vehiculo.IsActive ? "Reactivó" : "Dio de baja") + $" el vehículo {vehiculo.Plate}.");
            }

            await LoadAsync();
        }
    }

    /// <summary>
    /// The form fields are left as they are; each Begin method and AbrirParaPatenteAsync resets
    /// them before reopening.
    /// </summary>
    private void ClosePanel()
    {
        IsPanelOpen = false;
        _editingId = null;
    }
}
