using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Albatross.App.Audit;
using Albatross.App.Comm;
using Albatross.App.Config;
using Albatross.App.Mvvm;
using Albatross.App.Printing;
using Albatross.App.Stock;
using Albatross.Comm.Models;
using Albatross.Core.Audit;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Tickets;
using Albatross.Core.Users;
using Albatross.Data;
using Albatross.Logging;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Pantalla de pesaje: las balanzas configuradas con su peso en vivo, el formulario de la pesada
/// (simple, entrada, salida de un camión pendiente o balanza pública), su registro con número de
/// ticket, movimientos de stock e impresión, y las listas de camiones en planta y pesadas recientes.
/// El shell la reutiliza entre navegaciones: <see cref="AutoConnectAsync"/> abre los puertos al
/// mostrarla y <see cref="ReleasePortAsync"/> los libera al salir, sin perder el formulario.
/// </summary>
public sealed class WeighingViewModel : ObservableObject, IAsyncDisposable
{
    private const string Unidad = "kg";

    private readonly User _user;
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly Action<Action> _invokeOnUiThread;
    private readonly string _settingsDirectory;
    private readonly IndicatorConnectionService? _connectionService;
    private readonly IErrorLog _errorLog;
    private readonly bool _tieneModuloStock;
    private readonly bool _tieneModuloRecetas;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IUserPrompt _userPrompt;
    private readonly ITicketPrinter _printer;
    private readonly AuditLog _audit;
    private CamposPesadaConfig _campos;
    private Timer? _watchdog;

    private ScaleChannel? _selectedScale;
    private WeighingMode _mode;
    private Product? _selectedProduct;
    private string _truckPlate = "";
    private string _trailerPlate = "";
    private string _driverName = "";
    private string _driverDocument = "";
    private string _consigneeName = "";
    private string _cropOrQuality = "";
    private string _ctgNumber = "";
    private string _observations = "";
    private StockSentidoOpcion _sentidoStock = StockSentidoOpcion.Ingreso;
    private Deposito? _selectedDeposito;
    private PendingEntryRow? _selectedPending;
    private WeighingRow? _selectedRecent;
    private string _annulReason = "";
    private string _statusMessage = "";

    public WeighingViewModel(
        User user,
        Profile profile,
        Func<PesajeDbContext> createDbContext,
        Action<Action> invokeOnUiThread,
        string settingsDirectory,
        IndicatorConnectionService? connectionService,
        IErrorLog errorLog,
        bool tieneModuloStock = false,
        bool tieneModuloRecetas = false,
        Func<DateTimeOffset>? clock = null,
        IUserPrompt? userPrompt = null,
        ITicketPrinter? printer = null)
    {
        _user = user;
        Profile = profile;
        _createDbContext = createDbContext;
        _invokeOnUiThread = invokeOnUiThread;
        _settingsDirectory = settingsDirectory;
        // The given service, if any, drives the first scale; every other scale gets its own,
        // because one service holds one port.
        _connectionService = connectionService;
        _errorLog = errorLog;
        _tieneModuloStock = tieneModuloStock;
        _tieneModuloRecetas = tieneModuloRecetas;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _userPrompt = userPrompt ?? new MessageBoxUserPrompt();
        _printer = printer ?? new WpfTicketPrinter(settingsDirectory);
        _audit = new AuditLog(settingsDirectory, user.Id, user.DisplayName, errorLog);
        _campos = CamposPesadaStore.Load(settingsDirectory);
        // Only an explicit Simple default starts in simple mode; any other setting starts in
        // Entrada.
        _mode = ReglasPesadaStore.Load(settingsDirectory).ModoPorDefecto == ModoPesadaPorDefecto.Simple
            ? WeighingMode.Simple
            : WeighingMode.Entrada;

        Client = new CatalogAutocomplete<Client>(
            (db, q) => CatalogMatch.SearchAsync(db.Clients.Where(c => c.IsActive).OrderBy(c => c.Name), new Func<Client, string?>[] { c => c.Name }, q),
            (db, q) => CatalogMatch.FindExactAsync(db.Clients, c => c.Name, q),
            q => Albatross.Core.Pesaje.Client.Create(q),
            c => c.Name,
            "cliente",
            () => CanCreateClients);
        Carrier = new CatalogAutocomplete<Carrier>(
            (db, q) => CatalogMatch.SearchAsync(db.Carriers.Where(c => c.IsActive).OrderBy(c => c.Name), new Func<Carrier, string?>[] { c => c.Name }, q),
            (db, q) => CatalogMatch.FindExactAsync(db.Carriers, c => c.Name, q),
            q => Albatross.Core.Pesaje.Carrier.Create(q),
            c => c.Name,
            "transportista",
            () => CanCreateCarriers);
        RefreshOnQuery(Client);
        RefreshOnQuery(Carrier);
        CustomFields = new CustomFieldsEditorViewModel(createDbContext);

        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanRegister);
        AnnulCommand = new AsyncRelayCommand(AnnulAsync, () => CanAnnul);
        ClearCommand = new RelayCommand(ClearForm);
        PickCommand = new RelayCommand<object>(Pick);
    }

    /// <summary>Pide al shell abrir la carga de tara del vehículo (el argumento es la patente).</summary>
    public event EventHandler<string>? SolicitaCapturarTaraDeVehiculo;

    public Profile Profile { get; }
    public bool CanRegister => Profile.HasPermission(PermissionCatalog.RegistrarPesadas);
    public bool CanAnnul => Profile.HasPermission(PermissionCatalog.AnularPesadas);
    private bool CanCreateClients => Profile.HasPermission(PermissionCatalog.EditarClientes);
    private bool CanCreateCarriers => Profile.HasPermission(PermissionCatalog.EditarTransportistas);
    private bool CanCreateCatalogRecords => Profile.HasPermission(PermissionCatalog.EditarConfiguracion);

    // ---- Balanzas ----

    public ObservableCollection<ScaleChannel> Scales { get; } = [];

    public ScaleChannel? SelectedScale
    {
        get => _selectedScale;
        set
        {
            if (SetProperty(ref _selectedScale, value) && value is not null)
            {
                // The scale's role gives the default stock direction.
                SentidoStock = value.Definition.Role == ScaleRole.Egreso ? StockSentidoOpcion.Egreso : StockSentidoOpcion.Ingreso;
            }
        }
    }

    // ---- Formulario ----

    public IReadOnlyList<KeyValuePair<WeighingMode, string>> Modes { get; } =
    [
        new(WeighingMode.Simple, "Pesada simple"),
        new(WeighingMode.Entrada, "Entrada (primera pesada)"),
        new(WeighingMode.Salida, "Salida de un camión en planta"),
        new(WeighingMode.BalanzaPublica, "Balanza pública"),
    ];

    public WeighingMode Mode
    {
        get => _mode;
        set
        {
            if (SetProperty(ref _mode, value))
            {
                // These properties are computed from Mode, so they are raised here.
                OnPropertyChanged(nameof(IsSalida));
                OnPropertyChanged(nameof(IsNotSalida));
                OnPropertyChanged(nameof(ShowStock));
            }
        }
    }

    public bool IsSalida => Mode == WeighingMode.Salida;
    public bool IsNotSalida => !IsSalida;

    public ObservableCollection<Product> Products { get; } = [];

    public Product? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // The product's default deposit is applied only if it is in the list; otherwise the
            // current deposit stays.
            if (SetProperty(ref _selectedProduct, value) && value?.DepositoPorDefectoId is { } depositoId)
                SelectedDeposito = Depositos.FirstOrDefault(d => d.Id == depositoId) ?? SelectedDeposito;
        }
    }

    public CatalogAutocomplete<Client> Client { get; }
    public CatalogAutocomplete<Carrier> Carrier { get; }

    /// <summary>Un autocompletado por cada catálogo activo que se aplica a las pesadas, en su orden.</summary>
    public ObservableCollection<WeighingCatalogPicker> Catalogs { get; } = [];

    public CustomFieldsEditorViewModel CustomFields { get; }

    public string TruckPlate { get => _truckPlate; set => SetProperty(ref _truckPlate, value); }
    public string TrailerPlate { get => _trailerPlate; set => SetProperty(ref _trailerPlate, value); }
    public string DriverName { get => _driverName; set => SetProperty(ref _driverName, value); }
    public string DriverDocument { get => _driverDocument; set => SetProperty(ref _driverDocument, value); }
    public string ConsigneeName { get => _consigneeName; set => SetProperty(ref _consigneeName, value); }
    public string CropOrQuality { get => _cropOrQuality; set => SetProperty(ref _cropOrQuality, value); }
    public string CtgNumber { get => _ctgNumber; set => SetProperty(ref _ctgNumber, value); }
    public string Observations { get => _observations; set => SetProperty(ref _observations, value); }

    // Fields hidden in the weighing-fields settings are left out of the form; the data model is
    // unchanged.
    public bool ShowTrailerPlate => !_campos.EstaOculto(CamposPesadaCatalogo.PatenteAcoplado);
    public bool ShowDriverName => !_campos.EstaOculto(CamposPesadaCatalogo.Chofer);
    public bool ShowDriverDocument => !_campos.EstaOculto(CamposPesadaCatalogo.DniChofer);
    public bool ShowClient => !_campos.EstaOculto(CamposPesadaCatalogo.Cliente);
    public bool ShowCarrier => !_campos.EstaOculto(CamposPesadaCatalogo.Transportista);
    public bool ShowConsignee => !_campos.EstaOculto(CamposPesadaCatalogo.Destinatario);
    public bool ShowProduct => !_campos.EstaOculto(CamposPesadaCatalogo.Producto);
    public bool ShowCropOrQuality => !_campos.EstaOculto(CamposPesadaCatalogo.CosechaCalidad);
    public bool ShowCtg => !_campos.EstaOculto(CamposPesadaCatalogo.Ctg);
    public bool ShowObservations => !_campos.EstaOculto(CamposPesadaCatalogo.Observaciones);

    // ---- Stock ----

    /// <summary>Stock applies to closed weighings: a simple one and the exit of a double one.</summary>
    public bool ShowStock => _tieneModuloStock && Mode is WeighingMode.Simple or WeighingMode.Salida;

    public IReadOnlyList<StockSentidoItem> SentidosStock { get; } =
    [
        new(StockSentidoOpcion.NoAfecta, "No afecta stock"),
        new(StockSentidoOpcion.Ingreso, "Ingreso"),
        new(StockSentidoOpcion.Egreso, "Egreso"),
    ];

    /// <summary>
    /// Sentido de la pesada simple. En la salida de un camión, si afecta stock, el sentido sale de
    /// los dos pesos (<see cref="StockPosting.InferirSentido"/>).
    /// </summary>
    public StockSentidoOpcion SentidoStock { get => _sentidoStock; set => SetProperty(ref _sentidoStock, value); }

    public ObservableCollection<Deposito> Depositos { get; } = [];

    public Deposito? SelectedDeposito { get => _selectedDeposito; set => SetProperty(ref _selectedDeposito, value); }

    // ---- Listas ----

    public ObservableCollection<PendingEntryRow> PendingEntries { get; } = [];

    public PendingEntryRow? SelectedPending
    {
        get => _selectedPending;
        set
        {
            // The same default-deposit rule as for products, using the product stored on the
            // pending entry.
            if (SetProperty(ref _selectedPending, value) && value?.ProductDepositoPorDefectoId is { } depositoId)
                SelectedDeposito = Depositos.FirstOrDefault(d => d.Id == depositoId) ?? SelectedDeposito;
        }
    }

    public ObservableCollection<WeighingRow> RecentWeighings { get; } = [];

    public WeighingRow? SelectedRecent { get => _selectedRecent; set => SetProperty(ref _selectedRecent, value); }

    public string AnnulReason { get => _annulReason; set => SetProperty(ref _annulReason, value); }

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AnnulCommand { get; }
    public ICommand ClearCommand { get; }

    /// <summary>Elige una sugerencia de cliente, transportista o registro de catálogo.</summary>
    public ICommand PickCommand { get; }

    // ---- Puertos ----

    /// <summary>
    /// Abre las balanzas configuradas. Relee <c>balanzas.json</c> cada vez, porque puede haber
    /// cambiado en la configuración de conexión mientras la pantalla no estaba visible.
    /// </summary>
    public async Task AutoConnectAsync()
    {
        var previous = _selectedScale?.Definition.Id;
        // Channels from the previous showing are disposed and rebuilt from the file, so scales
        // that were added, removed or reconfigured take effect. The previous selection is kept by
        // definition id in the line above.
        await DisposeScalesAsync();
        var definitions = ScaleConfigurationStore.Load(_settingsDirectory);
        for (var i = 0; i < definitions.Count; i++)
        {
            // Only the first definition reuses the injected service. With no injected service,
            // every scale gets a new one.
            var service = i == 0 && _connectionService is not null ? _connectionService : new IndicatorConnectionService();
            Scales.Add(new ScaleChannel(definitions[i], service, _invokeOnUiThread, _clock, _errorLog));
        }

        // Restores the scale that was selected before the rebuild if its id still exists;
        // otherwise the first scale is selected, or none when nothing is configured.
        SelectedScale = Scales.FirstOrDefault(s => s.Definition.Id == previous) ?? Scales.FirstOrDefault();
        foreach (var scale in Scales)
        {
            await scale.ConnectAsync();
            // Reconnection is switched on only after the first connect attempt, and it stays on
            // even if that attempt failed.
            scale.AutoReconnect = true;
        }

        // The watchdog refreshes the health lights and reopens a dropped port while it is held.
        _watchdog = new Timer(_ => _invokeOnUiThread(() =>
        {
            foreach (var scale in Scales) scale.Tick();
        }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>Cierra los puertos al salir de la pantalla; el formulario queda como estaba.</summary>
    public async Task ReleasePortAsync()
    {
        // The watchdog is stopped first, and auto-reconnect is cleared before each disconnect, so
        // a tick cannot reopen a port that is being released.
        StopWatchdog();
        foreach (var scale in Scales)
        {
            scale.AutoReconnect = false;
            await scale.DisconnectAsync();
        }
    }

    public async ValueTask DisposeAsync() => await DisposeScalesAsync();

    private async Task DisposeScalesAsync()
    {
        StopWatchdog();
        foreach (var scale in Scales)
            await scale.DisposeAsync();
        // Cleared only after every channel has been disposed; the next showing rebuilds the list.
        Scales.Clear();
    }

    private void StopWatchdog()
    {
        _watchdog?.Dispose();
        _watchdog = null;
    }

    // ---- Carga ----

    /// <summary>
    /// Recarga productos, depósitos, listas, los campos visibles, catálogos y campos personalizados;
    /// un catálogo o campo que no cambió conserva lo cargado antes de ir a otra pantalla.
    /// </summary>
    public async Task LoadAsync()
    {
        await using (var db = _createDbContext())
        {
            var products = await db.Products.Where(p => p.IsActive).OrderBy(p => p.Code).ToListAsync();
            // The selection is restored by id because the reloaded products are new instances. A
            // product that is no longer active leaves the selection empty.
            var selectedId = SelectedProduct?.Id;
            Products.Clear();
            foreach (var p in products) Products.Add(p);
            SelectedProduct = Products.FirstOrDefault(p => p.Id == selectedId);

            if (_tieneModuloStock)
            {
                var depositos = await db.Depositos.Where(d => d.IsActive).OrderBy(d => d.Name).ToListAsync();
                var depositoId = SelectedDeposito?.Id;
                Depositos.Clear();
                foreach (var d in depositos) Depositos.Add(d);
                // Restoring by id also keeps a default deposit that was just set by the product
                // selection.
                SelectedDeposito = Depositos.FirstOrDefault(d => d.Id == depositoId);
            }

            await ReloadListsAsync(db);
        }

        _campos = CamposPesadaStore.Load(_settingsDirectory);
        // The Show* properties are computed from the settings loaded above, so each one is raised
        // by hand; otherwise the form keeps the old visibility.
        foreach (var show in new[] { nameof(ShowTrailerPlate), nameof(ShowDriverName), nameof(ShowDriverDocument), nameof(ShowClient), nameof(ShowCarrier),
                     nameof(ShowConsignee), nameof(ShowProduct), nameof(ShowCropOrQuality), nameof(ShowCtg), nameof(ShowObservations) })
            OnPropertyChanged(show);
        await LoadFormDefinitionsAsync();
    }

    private async Task LoadFormDefinitionsAsync()
    {
        await using (var db = _createDbContext())
        {
            var catalogs = await db.Catalogs.Where(c => c.IsActive && c.AppliesToWeighing).OrderBy(c => c.Order).ToListAsync();
            var previous = Catalogs.ToList();
            Catalogs.Clear();
            foreach (var catalog in catalogs)
            {
                // A picker is reused only if the catalog's id, name and code label are unchanged,
                // so it keeps its typed query and selected record. Any other change builds a fresh
                // picker with its own search subscription.
                var picker = previous.FirstOrDefault(p => p.CatalogId == catalog.Id && p.Name == catalog.Name && p.CodeLabel == catalog.CodeLabel);
                if (picker is null)
                {
                    picker = new WeighingCatalogPicker(catalog, _createDbContext, () => CanCreateCatalogRecords);
                    RefreshOnQuery(picker.Picker);
                }
                Catalogs.Add(picker);
            }
        }

        // The current values are passed back in, so what was typed survives the reload.
        await CustomFields.LoadAsync(CustomFieldTarget.Pesada, CustomFields.ToJson());
    }

    private void RefreshOnQuery<T>(CatalogAutocomplete<T> autocomplete) where T : class =>
        autocomplete.PropertyChanged += async (_, e) =>
        {
            // Only a change of query while no record is selected triggers a search.
            if (e.PropertyName != nameof(autocomplete.Query) || autocomplete.Selected is not null) return;
            // The handler is async void, so an exception that escaped it would be rethrown on the
            // UI context. Search failures are only logged.
            try
            {
                await autocomplete.RefreshSuggestionsAsync(_createDbContext);
            }
            catch (Exception ex)
            {
                _errorLog.LogException(LogSeverity.Warning, "Pesaje", "No se pudieron buscar sugerencias", ex);
            }
        };

    private void Pick(object? item)
    {
        switch (item)
        {
            case Client c: Client.Pick(c); break;
            case Carrier c: Carrier.Pick(c); break;
            // A record whose catalog has no picker, and an item of any other type, is ignored.
            case CatalogRecord r: Catalogs.FirstOrDefault(p => p.CatalogId == r.CatalogId)?.Pick(r); break;
        }
    }

    private async Task ReloadListsAsync(PesajeDbContext db)
    {
        var products = (await db.Products.ToListAsync()).ToDictionary(p => p.Id);
        var users = (await db.Users.ToListAsync()).ToDictionary(u => u.Id);
        var numeracion = NumeracionStore.Load(_settingsDirectory);

        var pending = await db.Weighings.Where(w => w.Status == WeighingStatus.PendienteDeSalida).ToListAsync();
        PendingEntries.Clear();
        // Oldest entries come first.
        foreach (var w in pending.OrderBy(w => w.Timestamp))
            PendingEntries.Add(PendingEntryRow.From(w, w.ProductId is { } pid ? products.GetValueOrDefault(pid) : null));

        // Ticket numbers grow with each weighing, so they order the list.
        var recent = await db.Weighings.Where(w => w.TicketNumber != null).OrderByDescending(w => w.TicketNumber).Take(30).ToListAsync();
        RecentWeighings.Clear();
        foreach (var w in recent)
            RecentWeighings.Add(WeighingRow.From(w, numeracion.Formatear(w.TicketNumber), "dd/MM HH:mm", products, users));
    }

    // ---- Registro ----

    /// <summary>
    /// Registra la pesada del formulario: número de ticket, pesada, movimientos de stock (si el
    /// módulo está activo) y luego imprime el ticket. Devuelve false con el motivo en
    /// <see cref="StatusMessage"/> si no se registró.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // SaveAsync is public, so the permission is checked here as well as in the command gate.
        if (!CanRegister)
        {
            StatusMessage = "No tenés permiso para registrar pesadas.";
            return false;
        }

        var scale = SelectedScale;
        var (peso, pesoError) = TomarPeso(scale);
        if (peso is not { } reading)
        {
            StatusMessage = pesoError!;
            return false;
        }

        if (Mode == WeighingMode.Salida && SelectedPending is null)
        {
            StatusMessage = "Elegí el camión en planta al que se le registra la salida.";
            return false;
        }

        if (Mode == WeighingMode.Entrada && string.IsNullOrWhiteSpace(TruckPlate))
        {
            StatusMessage = "Escribí la patente del camión que entra.";
            return false;
        }

        // Product is required unless it is hidden. An exit uses the product stored on its entry.
        if (Mode != WeighingMode.Salida && ShowProduct && SelectedProduct is null)
        {
            StatusMessage = "Elegí el producto.";
            return false;
        }

        // Custom fields are checked only when they will be written; an exit does not change them.
        if (Mode != WeighingMode.Salida && !CustomFields.TryValidate(out var fieldError))
        {
            StatusMessage = fieldError!;
            return false;
        }

        // Stock is posted only for Simple and Salida with the stock module active. Entrada and
        // BalanzaPublica never post stock.
        var afectaStock = ShowStock && SentidoStock != StockSentidoOpcion.NoAfecta;
        if (afectaStock && SelectedDeposito is null)
        {
            StatusMessage = "Elegí el depósito, o marcá que la pesada no afecta stock.";
            return false;
        }

        var now = _clock();
        var scaleName = scale?.Name;
        Weighing weighing;
        // The context is declared outside the try so it stays open for printing and for reloading
        // the lists after the save.
        await using var db = _createDbContext();
        try
        {
            if (Mode == WeighingMode.Salida)
            {
                var pendingId = SelectedPending!.Id;
                var pending = await db.Weighings.FirstOrDefaultAsync(w => w.Id == pendingId);
                // The status is checked again in the database because the in-plant list may be
                // stale. The list is reloaded so the truck disappears from it.
                if (pending is null || pending.Status != WeighingStatus.PendienteDeSalida)
                {
                    StatusMessage = "Ese camión ya no está en planta.";
                    await ReloadListsAsync(db);
                    return false;
                }

                weighing = pending;
                // Only the gross is taken at exit; the tare comes from the entry.
                weighing.CloseExit(reading.Gross, now, scaleName);
            }
            else
            {
                // Any early return below happens before SaveChangesAsync, so nothing from this
                // attempt is committed.
                var (details, detailsError) = await BuildDetailsAsync(db);
                if (details is null)
                {
                    StatusMessage = detailsError!;
                    return false;
                }

                var productId = SelectedProduct?.Id;
                if (Mode == WeighingMode.Entrada)
                {
                    weighing = Weighing.RegisterEntry(reading.Gross, Unidad, _user.Id, productId, details, now, scaleName);
                }
                else
                {
                    // A truck is weighed once against its stored tare; without a plate the
                    // indicator's own tare stands.
                    var plateKey = Weighing.NormalizePlateKey(TruckPlate);
                    if (plateKey is not null)
                    {
                        var vehiculo = await db.Vehiculos.Include(v => v.Taras).FirstOrDefaultAsync(v => v.PlateKey == plateKey);
                        if (vehiculo?.TaraVigente is not { } tara)
                        {
                            StatusMessage = $"La patente {TruckPlate.Trim()} no tiene tara registrada: cargala y volvé a pesar.";
                            // The shell is asked to open tare capture for the trimmed plate; the
                            // weighing is not registered.
                            SolicitaCapturarTaraDeVehiculo?.Invoke(this, TruckPlate.Trim());
                            return false;
                        }

                        // The stored tare replaces the indicator's tare. For example, gross 42,300
                        // kg with a stored tare of 14,800 kg gives a net of 27,500 kg.
                        reading = reading with { Tare = tara.TaraKg, Net = reading.Gross - tara.TaraKg };
                    }

                    // The reading's timestamp is replaced with the same instant used for
                    // everything else in this save.
                    weighing = Weighing.Register(reading with { Timestamp = now }, _user.Id, productId, details, scaleName);
                }

                var (catalogData, catalogError) = await CatalogDataAsync(db);
                if (catalogData is null)
                {
                    StatusMessage = catalogError!;
                    return false;
                }

                weighing.SetCatalogData(catalogData);
                weighing.SetCustomData(CustomFields.ToJson());
                db.Weighings.Add(weighing);
            }

            // An entry takes its number when it comes in, and its exit keeps it.
            if (weighing.TicketNumber is null)
                weighing.AssignTicketNumber((await db.Weighings.MaxAsync(w => w.TicketNumber) ?? 0) + 1);

            // Movements are added to the same context, so they commit together with the weighing
            // in one save.
            if (afectaStock)
                await PostStockAsync(db, weighing, SelectedDeposito!.Id);

            await db.SaveChangesAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            StatusMessage = "No se registró: " + ex.Message;
            return false;
        }

        // The title is the configured document name, "Ticket" when none is set, followed by the
        // formatted number.
        var ticket = TextosUiStore.Load(_settingsDirectory).Resolver(TextosUiClaves.DocumentoNombre, "Ticket") + " "
                     + NumeracionStore.Load(_settingsDirectory).Formatear(weighing.TicketNumber);
        // Printing happens after the commit, so a print failure never undoes the registration.
        var printed = await PrintAsync(db, weighing, ticket);
        StatusMessage = weighing.Status == WeighingStatus.PendienteDeSalida
            ? $"{ticket}: entrada de {weighing.TruckPlate} registrada ({weighing.EntryWeight:0.##} {Unidad})."
            : $"{ticket}: registrado, neto {weighing.Net:0.##} {weighing.Unit}.";
        if (!printed) StatusMessage += " No se pudo imprimir; se puede reimprimir desde Reportes.";

        // The form is cleared only on success; a rejected save keeps the input for correction.
        ClearForm();
        await ReloadListsAsync(db);
        return true;
    }

    /// <summary>The scale's reading unless it is moving.</summary>
    private (WeightReading? Reading, string? Error) TomarPeso(ScaleChannel? scale)
    {
        if (scale is null) return (null, "No hay ninguna balanza configurada.");
        scale.RefreshHealth();
        // The reading is refused unless the health level is exactly "Ok".
        if (scale.ReadingHealthLevel != "Ok") return (null, $"{scale.Name}: {scale.ReadingHealthText}.");
        // Indicators that report no stability (Unknown) are weighed as read; only motion refuses.
        if (scale.Stability == StabilityState.Moving) return (null, $"{scale.Name}: el peso no está estable.");
        // The reading is stored as Stable even when the indicator reported Unknown.
        return (new WeightReading(scale.Gross, scale.Tare, scale.Net, Unidad, StabilityState.Stable, _clock()), null);
    }

    private async Task<(WeighingDetails? Details, string? Error)> BuildDetailsAsync(PesajeDbContext db)
    {
        var (clientOk, client, clientError) = await Client.ResolveOrCreateAsync(db, _userPrompt, CanCreateClients);
        if (!clientOk) return (null, clientError);
        var (carrierOk, carrier, carrierError) = await Carrier.ResolveOrCreateAsync(db, _userPrompt, CanCreateCarriers);
        if (!carrierOk) return (null, carrierError);

        return (new WeighingDetails(
            EntryTime: null,
            TruckPlate: TruckPlate,
            TrailerPlate: TrailerPlate,
            DriverName: DriverName,
            DriverDocument: DriverDocument,
            ClientId: client?.Id,
            ClientName: client?.Name,
            CarrierId: carrier?.Id,
            CarrierName: carrier?.Name,
            ConsigneeName: ConsigneeName,
            CropOrQuality: CropOrQuality,
            CtgNumber: CtgNumber,
            Observations: Observations), null);
    }

    /// <summary>{ "&lt;Catalog.Key&gt;": "&lt;CatalogRecord.Id&gt;" } for every picker with a record.</summary>
    private async Task<(string? Json, string? Error)> CatalogDataAsync(PesajeDbContext db)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var picker in Catalogs)
        {
            var (ok, record, message) = await picker.Picker.ResolveOrCreateAsync(db, _userPrompt, CanCreateCatalogRecords);
            // One picker that fails to resolve aborts the whole save.
            if (!ok) return (null, message);
            // Pickers with no record are left out of the data. Keys are compared ordinally, and a
            // repeated catalog key keeps the last record.
            if (record is not null) values[picker.CatalogKey] = record.Id.ToString();
        }

        return (CustomValues.Serialize(values), null);
    }

    /// <summary>
    /// Adds the weighing's stock movement and, for a finished product leaving with an active recipe,
    /// the consumption of its components.
    /// </summary>
    private async Task PostStockAsync(PesajeDbContext db, Weighing weighing, Guid depositoId)
    {
        var inferido = Mode == WeighingMode.Salida;
        // At exit the direction comes from the two weights, and a missing weight counts as 0. A
        // simple weighing uses the direction chosen in the form.
        var sentido = inferido
            ? StockPosting.InferirSentido(weighing.EntryWeight ?? 0m, weighing.ExitWeight ?? 0m)
            : SentidoStock == StockSentidoOpcion.Egreso ? StockMovementKind.Egreso : StockMovementKind.Ingreso;
        // The client is recorded as the material's owner only when the stock settings enable it.
        var owner = StockSettingsStore.Load(_settingsDirectory).UsaDuenoDelMaterial ? weighing.ClientId : null;
        var movement = StockPosting.DesdePesada(weighing, depositoId, sentido, owner, inferido);
        // When no movement results, no recipe consumption is posted either.
        if (movement is null) return;
        db.StockMovements.Add(movement);

        // Components are consumed only for an outgoing movement, and only with the recipe module
        // active.
        if (!_tieneModuloRecetas || sentido != StockMovementKind.Egreso) return;
        var receta = await db.Recetas.Include(r => r.Items)
            .FirstOrDefaultAsync(r => r.ProductoTerminadoId == movement.ProductId && r.Activa);
        if (receta is null) return;
        // A recipe counts per tonne, or per m³ through its density in t/m³; the weighing is in kg.
        var toneladas = weighing.Net / 1000m;
        var (despachado, unidad) = receta.UnidadBase == UnidadReceta.MetroCubico && receta.Densidad is { } densidad
            ? (toneladas / densidad, "m3")
            : (toneladas, "tn");
        foreach (var consumo in RecetaConsumo.Calcular(receta, despachado, unidad))
        {
            // Each component leaves from its own default deposit if it has one, otherwise from the
            // weighing's deposit. It takes the same time and owner as the main movement.
            db.StockMovements.Add(StockMovement.Egreso(consumo.ComponenteProductId, consumo.DepositoPorDefectoId ?? depositoId,
                consumo.Cantidad, consumo.Unidad, movement.OccurredAt, weighingId: weighing.Id, ownerClientId: owner));
        }
    }

    /// <summary>Prints the ticket in the format chosen in the printer settings.</summary>
    private async Task<bool> PrintAsync(PesajeDbContext db, Weighing weighing, string title)
    {
        try
        {
            var settings = PrinterSettingsStore.Load(_settingsDirectory);
            if (settings.Formato == TicketFormat.A4)
            {
                var (sheet, logoPath) = await TicketDocuments.SheetAsync(db, weighing, _user.DisplayName, _settingsDirectory);
                return _printer.TryPrintA4(sheet, logoPath, title);
            }

            // The text template depends on the ticket kind: entry or exit.
            var template = TicketDocuments.KindOf(weighing) == TicketKind.Entrada ? settings.ArchivoEntrada : settings.ArchivoSalida;
            var path = await TicketDocuments.GuardarTextoAsync(db, weighing, _user.DisplayName, _settingsDirectory, template);
            // The filled template is written to a file and then read back for printing.
            return _printer.TryPrint(await File.ReadAllTextAsync(path), title);
        }
        catch (Exception ex)
        {
            _errorLog.LogException(LogSeverity.Error, "Pesaje.Impresion", $"No se pudo imprimir {title}", ex);
            return false;
        }
    }

    /// <summary>Deja el formulario listo para la próxima pesada; el modo y la balanza se mantienen.</summary>
    private void ClearForm()
    {
        SelectedProduct = null;
        Client.Clear();
        Carrier.Clear();
        foreach (var picker in Catalogs) picker.Picker.Clear();
        CustomFields.ResetValues();
        // Mode, scale, deposit and stock direction are kept for the next weighing.
        TruckPlate = TrailerPlate = DriverName = DriverDocument = "";
        ConsigneeName = CropOrQuality = CtgNumber = Observations = "";
        SelectedPending = null;
    }

    // ---- Anulación ----

    /// <summary>Anula la pesada elegida en la lista de recientes y revierte su stock.</summary>
    public async Task AnnulAsync()
    {
        // AnnulAsync is public, so the permission is checked here as well as in the command gate.
        if (!CanAnnul)
        {
            StatusMessage = "No tenés permiso para anular.";
            return;
        }

        if (SelectedRecent is not { } row)
        {
            StatusMessage = "Elegí una pesada de la lista.";
            return;
        }

        await using var db = _createDbContext();
        var weighing = await db.Weighings.FirstOrDefaultAsync(w => w.Id == row.Id);
        // A weighing that no longer exists is reported the same way as one already annulled.
        if (weighing is null || weighing.Status == WeighingStatus.Anulada)
        {
            StatusMessage = "Esa pesada ya está anulada.";
            return;
        }

        // Nothing is changed unless the user confirms.
        if (!_userPrompt.Confirm($"Vas a anular el ticket {row.TicketNumber}. Si movió stock, se revierte.\n\n¿Confirmás?", "Anular pesada"))
            return;

        // With no reason given, the annulment records who did it.
        var reason = string.IsNullOrWhiteSpace(AnnulReason) ? "Anulada por " + _user.DisplayName : AnnulReason.Trim();
        weighing.Annul(reason);
        var movements = await new EfStockMovementRepository(db).ListByWeighingAsync(weighing.Id);
        // Every movement of the weighing gets a compensating movement with the same reason. These
        // are saved together with the annulment.
        db.StockMovements.AddRange(StockPosting.Compensaciones(movements, _clock(), reason));
        await db.SaveChangesAsync();
        // The audit entry is written only after the annulment has been saved.
        await _audit.RegistrarAsync(AuditCategoria.Anulacion, $"Anuló el ticket {row.TicketNumber}: {reason}");

        AnnulReason = "";
        StatusMessage = $"Ticket {row.TicketNumber} anulado.";
        await ReloadListsAsync(db);
    }
}
