/*
 * Backs the weighings report screen: it turns the filter text boxes into a query, shows the
 * matches in Rows, exports them to CSV, saves a ticket file for the selected row, and annuls an
 * entry whose truck is still in the plant. Every operation creates its own PesajeDbContext through
 * the factory and disposes it when done. Search and export share the same path, BuildFilterAsync
 * then the repository search then an in-memory client/carrier filter, so the screen and the CSV
 * list the same weighings. Permission checks sit both in the commands' CanExecute and again inside
 * each action. Column visibility is written to the settings directory each time a column is ticked
 * or unticked.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using Albatross.App.Audit;
using Albatross.App.Mvvm;
using Albatross.App.Printing;
using Albatross.App.Reports;
using Albatross.Core.Audit;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Tickets;
using Albatross.Core.Reports;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>Reportes de pesajes: busca por ticket/producto/fechas/estado y exporta a CSV.</summary>
public sealed class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Called once per action; each call site disposes the context with await using, so no context
    /// outlives a single search, export, ticket or annul.
    /// </summary>
    private readonly Func<PesajeDbContext> _createDbContext;
    private readonly string _settingsDirectory;
    private readonly Action<string> _openFile;
    /// <summary>
    /// Used only to name the operator in the annul reason; when null the reason says "operador".
    /// </summary>
    private readonly User? _user;
    private readonly IUserPrompt _userPrompt;
    /// <summary>
    /// Optional: when null, a successful annul is simply not written to the audit log.
    /// </summary>
    private readonly AuditLog? _audit;

    public Profile Profile { get; }
    public bool CanView => Profile.HasPermission(PermissionCatalog.VerReportes);
    public bool CanExport => Profile.HasPermission(PermissionCatalog.ExportarReportes);
    public bool CanAnnul => Profile.HasPermission(PermissionCatalog.AnularPesadas);

    // Anular sobre la fila elegida is gated on CanAnnul. The annul action itself re-checks CanAnnul
    // before mutating anything, so this is a UX gate, not the only gate.
    public bool CanAnnulSelected => CanAnnul && SelectedRow is { Status: "PendienteDeSalida" };

    /// <summary>
    /// These filter texts are plain auto-properties without change notification; they are only read
    /// when BuildFilterAsync runs.
    /// </summary>
    public string FromDateText { get; set; } = "";
    public string ToDateText { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>
    /// Unlike the other filters this raises a change notification, so the "P" that VerEnPlantaAsync
    /// sets shows up in the bound field. Accepted values are R, A or P after trimming, in any case;
    /// anything else, including empty, means no status filter.
    /// </summary>
    public string StatusFilter { get => _statusFilter; set => SetProperty(ref _statusFilter, value); }
    public string TicketNumberText { get; set; } = "";
    public string ClientText { get; set; } = "";
    public string PlateText { get; set; } = "";
    // Additional independent filter — it ANDs together with everything above.
    public string CarrierText { get; set; } = "";

    public ObservableCollection<ColumnaReporte> Columnas { get; } = [];
    public ObservableCollection<string> FormatosDisponibles { get; } = [];

    public string FormatoSeleccionado { get => _formatoSeleccionado; set => SetProperty(ref _formatoSeleccionado, value); }

    private string _statusFilter = "";
    /// <summary>
    /// With A4 as the default, a ticket is saved as PDF until the user picks another format.
    /// </summary>
    private string _formatoSeleccionado = FormatoA4;
    private string _statusMessage = "";

    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public ObservableCollection<WeighingRow> Rows { get; } = [];

    private WeighingRow? _selectedRow;

    public WeighingRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Commands and CanAnnulSelected are only refreshed when the selection actually
            // changes, because both depend on the selected row and its Status.
            if (SetProperty(ref _selectedRow, value))
            {
                TicketPdfCommand.RaiseCanExecuteChanged();
                AnularIngresoCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanAnnulSelected));
            }
        }
    }

    public ICommand SearchCommand { get; }
    public ICommand ExportCommand { get; }
    public AsyncRelayCommand TicketPdfCommand { get; }
    public AsyncRelayCommand VerEnPlantaCommand { get; }
    public AsyncRelayCommand AnularIngresoCommand { get; }

    public const string FormatoPredefinido = "Predefinido";
    public const string FormatoA4 = "A4";

    public ReportsViewModel(
        Profile profile,
        Func<PesajeDbContext> createDbContext,
        string settingsDirectory,
        Action<string>? openFile = null,
        User? user = null,
        IUserPrompt? userPrompt = null,
        AuditLog? audit = null)
    {
        Profile = profile;
        _createDbContext = createDbContext;
        _settingsDirectory = settingsDirectory;
        // The default hands the path to the shell, so the file opens in whatever program is
        // associated with its extension.
        _openFile = openFile ?? (path => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }));
        _user = user;
        _userPrompt = userPrompt ?? new MessageBoxUserPrompt();
        _audit = audit;
        // Profile is get-only, so these permission-based predicates keep the same answer for the
        // life of the view model; only TicketPdf and AnularIngreso also depend on the selection.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => CanView);
        // Gate the Export button the same way SearchCommand is gated, rather than
        // leaving it always-on and just immediately replacing StatusMessage with "denied" once clicked.
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => CanExport);
        TicketPdfCommand = new AsyncRelayCommand(TicketPdfAsync, () => CanView && SelectedRow is not null);
        VerEnPlantaCommand = new AsyncRelayCommand(VerEnPlantaAsync, () => CanView);
        AnularIngresoCommand = new AsyncRelayCommand(AnularIngresoAsync, () => CanAnnulSelected);
        // Saved visibility is looked up by column key; a key with no saved value starts visible.
        // The handler is attached before the column is added, and it only saves on Visible
        // changes, so building the list here writes nothing to disk.
        foreach (var c in CrearColumnas(ColumnasReporteStore.Cargar(settingsDirectory)))
        {
            // Guardá la selección de columnas cada vez que tilda o destilda
            // una, sin necesidad de un botón extra — es una preferencia, no un dato del registro de pesaje.
            c.PropertyChanged += (_, e) =>
            {
                // The whole Columnas collection is saved, not just the changed column, so the
                // stored file always reflects every column's current state.
                if (e.PropertyName == nameof(ColumnaReporte.Visible))
                    ColumnasReporteStore.Guardar(_settingsDirectory, Columnas);
            };
            Columnas.Add(c);
        }

        // Order in the picker: Predefinido, A4, then any .txt template names from the templates
        // folder.
        FormatosDisponibles.Add(FormatoPredefinido);
        FormatosDisponibles.Add(FormatoA4);
        foreach (var plantilla in PlantillasDeTexto(settingsDirectory))
            FormatosDisponibles.Add(plantilla);
    }

    private static IEnumerable<string> PlantillasDeTexto(string settingsDirectory)
    {
        var dir = Path.Combine(settingsDirectory, TicketDocuments.TemplatesFolder);
        // A missing templates folder yields no extra formats rather than an error; only the file
        // names are kept, sorted, and they later double as the template argument in
        // GenerarTicketAsync.
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.txt").Select(Path.GetFileName).OfType<string>().OrderBy(n => n)
            : [];
    }

    // PropertyChanged is subscribed in the constructor above, not here — this
    // method only produces the objects, it doesn't wire behavior onto them.
    private static List<ColumnaReporte> CrearColumnas(IReadOnlyDictionary<string, bool> guardadas) =>
    [
        new("ticket", "Ticket", guardadas.TryGetValue("ticket", out var tk) ? tk : true),
        new("fechahora", "Fecha/hora", guardadas.TryGetValue("fechahora", out var fh) ? fh : true),
        new("usuario", "Usuario", guardadas.TryGetValue("usuario", out var us) ? us : true),
        new("producto", "Producto", guardadas.TryGetValue("producto", out var pr) ? pr : true),
        new("cliente", "Cliente", guardadas.TryGetValue("cliente", out var cl) ? cl : true),
        new("transportista", "Transportista", guardadas.TryGetValue("transportista", out var tr) ? tr : true),
        new("patente", "Patente", guardadas.TryGetValue("patente", out var pat) ? pat : true),
        new("acoplado", "Acoplado", guardadas.TryGetValue("acoplado", out var ac) ? ac : true),
        new("chofer", "Chofer", guardadas.TryGetValue("chofer", out var ch) ? ch : true),
        new("bruto", "Bruto", guardadas.TryGetValue("bruto", out var br) ? br : true),
        new("tara", "Tara", guardadas.TryGetValue("tara", out var ta) ? ta : true),
        new("neto", "Neto", guardadas.TryGetValue("neto", out var ne) ? ne : true),
        new("pentrada", "P. entrada", guardadas.TryGetValue("pentrada", out var pe) ? pe : true),
        new("psalida", "P. salida", guardadas.TryGetValue("psalida", out var ps) ? ps : true),
        new("unidad", "Unidad", guardadas.TryGetValue("unidad", out var un) ? un : true),
        new("estado", "Estado", guardadas.TryGetValue("estado", out var es) ? es : true)
    ];

    // Generates and saves a ticket (plantilla de texto o PDF A4, según FormatoSeleccionado)
    // for the selected weighing, then opens it with the system's default app.
    private async Task TicketPdfAsync()
    {
        // Copied into a local so a selection change during the awaits below can't switch which
        // weighing is used.
        var row = SelectedRow;
        // A row whose Id is Guid.Empty is treated the same as no selection.
        if (row is null || row.Id == Guid.Empty)
        {
            StatusMessage = "Elegí una pesada de la lista.";
            return;
        }

        try
        {
            await using var db = _createDbContext();
            var weighing = await db.Weighings.FirstOrDefaultAsync(w => w.Id == row.Id);
            if (weighing is null)
            {
                StatusMessage = "No se encontró esa pesada (¿se borró la base?).";
                return;
            }

            // An operator that no longer exists in Users yields an empty name instead of failing
            // the ticket.
            var operatorName = (await db.Users.FirstOrDefaultAsync(u => u.Id == weighing.UserId))?.DisplayName ?? "";
            var path = await GenerarTicketAsync(db, weighing, operatorName);
            StatusMessage = "Guardado: " + path;
            // The file is opened only after a successful save, and the status message already
            // shows where it was written.
            _openFile(path);
        }
        catch (IOException ex)
        {
            StatusMessage = "No se pudo guardar (¿está abierto en otro programa?): " + ex.Message;
        }
    }

    /// <summary>Returns the saved file's path — a .txt per the chosen template, or a
    /// .pdf when the format is (or resolves to) A4.</summary>
    private async Task<string> GenerarTicketAsync(PesajeDbContext db, Weighing weighing, string operatorName)
    {
        // Example: with Predefinido selected and the printer settings' Formato at A4, this is true
        // and a PDF is made; with Predefinido and a text format, or with a template file name
        // selected, the text branch below runs.
        var wantsA4 = FormatoSeleccionado == FormatoA4
            || (FormatoSeleccionado == FormatoPredefinido
                && PrinterSettingsStore.Load(_settingsDirectory).Formato == TicketFormat.A4);
        if (wantsA4)
        {
            var (sheet, cliente) = await TicketDocuments.SheetAsync(db, weighing, operatorName, _settingsDirectory);
            return TicketDocuments.SavePdf(_settingsDirectory, sheet, cliente,
                TicketDocuments.NombreArchivo(weighing, "pdf"));
        }

        // Predefinido resolves to the entry or exit template file from printer settings, chosen by
        // the weighing's ticket kind; any other selection is already a template file name.
        var plantilla = FormatoSeleccionado == FormatoPredefinido ? PlantillaPredefinida(weighing) : FormatoSeleccionado;
        return await TicketDocuments.GuardarTextoAsync(db, weighing, operatorName, _settingsDirectory, plantilla);
    }

    private string PlantillaPredefinida(Weighing weighing)
    {
        var settings = PrinterSettingsStore.Load(_settingsDirectory);
        return TicketDocuments.KindOf(weighing) == TicketKind.Entrada ? settings.ArchivoEntrada : settings.ArchivoSalida;
    }

    /// <summary>Reads the filters into a WeighingFilter; returns a null filter with an error
    /// message instead when a filter can't be resolved. Shared by the on-screen search and CSV export.</summary>
    private async Task<(WeighingFilter? Filter, string? Error)> BuildFilterAsync(PesajeDbContext db)
    {
        // Dates must be exactly dd/MM/yyyy; an empty or unreadable date silently drops that bound
        // instead of returning an error. The DateTime has unspecified kind, so the offset comes
        // from the local time zone.
        DateTimeOffset? from = DateTime.TryParseExact(FromDateText, "dd/MM/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var f) ? new DateTimeOffset(f) : null;
        // The To bound is pushed to the last tick of that day, so a To of a given day ends at
        // 23:59:59.9999999 and includes weighings from the whole day.
        DateTimeOffset? to = DateTime.TryParseExact(ToDateText, "dd/MM/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t) ? new DateTimeOffset(t).AddDays(1).AddTicks(-1) : null;

        Guid? productId = null;
        // An unknown product code returns an error instead of being ignored, because an ignored
        // filter would silently widen the results.
        if (!string.IsNullOrWhiteSpace(ProductCode))
        {
            var product = await CatalogMatch.FindExactAsync(db.Products, p => p.Code, ProductCode);
            if (product is null)
                return (null, $"No hay ningún producto con el código \"{ProductCode.Trim()}\".");
            productId = product.Id;
        }

        Guid? userId = null;
        if (!string.IsNullOrWhiteSpace(Username))
        {
            var user = await CatalogMatch.FindExactAsync(db.Users, u => u.Username, Username);
            if (user is null)
                return (null, $"No hay ningún usuario \"{Username.Trim()}\".");
            userId = user.Id;
        }

        // Unrecognized status text does not produce an error; it just leaves the status
        // unfiltered.
        var status = StatusFilter.Trim().ToUpperInvariant() switch
        {
            "R" => (WeighingStatus?)WeighingStatus.Registrada,
            "A" => WeighingStatus.Anulada,
            "P" => WeighingStatus.PendienteDeSalida,
            _ => null
        };
        long? ticketNumber = null;
        // A ticket number that doesn't parse as long stops the search with an error, unlike the
        // dates.
        if (!string.IsNullOrWhiteSpace(TicketNumberText))
        {
            if (!long.TryParse(TicketNumberText.Trim(), out var parsedTicket))
                return (null, $"\"{TicketNumberText.Trim()}\" no es un número de ticket válido.");
            ticketNumber = parsedTicket;
        }

        // The plate goes into the filter as a normalized key, not as the raw text typed.
        var plateKey = string.IsNullOrWhiteSpace(PlateText)
            ? null
            : Weighing.NormalizePlateKey(PlateText);

        // Client and carrier texts are not part of WeighingFilter; ObtenerResultadosAsync applies
        // them afterwards in memory.
        return (new WeighingFilter(from, to, productId, userId, status, ticketNumber, plateKey), null);
    }

    private async Task<(IReadOnlyList<Weighing>? Results, string? Error)> ObtenerResultadosAsync(PesajeDbContext db)
    {
        var (filter, error) = await BuildFilterAsync(db);
        if (filter is null)
            return (null, error);

        // The repository search runs first, and the client/carrier substring filter then narrows
        // its results.
        var repository = new EfWeighingRepository(db);
        var results = await repository.SearchAsync(filter);
        return (FiltrarPorClienteYTransportista(results), null);
    }

    // Client and Carrier are searched as a substring, not resolved to exact keys the way
    // PlateText is — a partial name should match a longer one even though it isn't the whole name.
    private List<Weighing> FiltrarPorClienteYTransportista(IReadOnlyList<Weighing> results)
    {
        IEnumerable<Weighing> filtrado = results;
        if (!string.IsNullOrWhiteSpace(ClientText))
        {
            var needle = CatalogMatch.Normalize(ClientText);
            // Both sides go through CatalogMatch.Normalize before an ordinal Contains, so the
            // match depends only on the normalized forms.
            filtrado = filtrado.Where(w => CatalogMatch.Normalize(w.ClientName).Contains(needle, StringComparison.Ordinal));
        }
        if (!string.IsNullOrWhiteSpace(CarrierText))
        {
            var needle = CatalogMatch.Normalize(CarrierText);
            filtrado = filtrado.Where(w => CatalogMatch.Normalize(w.CarrierName).Contains(needle, StringComparison.Ordinal));
        }
        // Materialized so callers get a real Count and the Where clauses are not re-evaluated on
        // each enumeration.
        return filtrado.ToList();
    }

    private async Task SearchAsync()
    {
        // Checked again here because CanExecute only disables the button; a direct call still goes
        // through this method.
        if (!CanView)
        {
            StatusMessage = "Permiso insuficiente para consultar reportes.";
            return;
        }

        await using var db = _createDbContext();
        var (results, error) = await ObtenerResultadosAsync(db);
        if (results is null)
        {
            // Rows is cleared on a filter error so results from an earlier search aren't left on
            // screen next to the error.
            Rows.Clear();
            StatusMessage = error ?? "";
            return;
        }
        // Every product and user is loaded into dictionaries keyed by Id so each row can resolve
        // its names without a query per row.
        var (products, users) = await LoadLookupsAsync(db);

        Rows.Clear();
        foreach (var w in results)
            Rows.Add(WeighingRow.From(w, w.TicketNumber?.ToString(CultureInfo.InvariantCulture) ?? "", "yyyy-MM-dd HH:mm:ss", products, users));

        StatusMessage = results.Count + " resultado(s).";
    }

    /// <summary>Los camiones actualmente en planta — filtra por las pesadas pendientes de salida.</summary>
    private async Task VerEnPlantaAsync()
    {
        // Una propiedad en vez de un parámetro para quedarse marcada en el xaml si después se quiere
        // combinar con otros filtros de búsqueda, sin cambiar la firma del comando.
        StatusFilter = "P";
        await SearchAsync();
    }

    private async Task AnularIngresoAsync()
    {
        if (!CanAnnul)
        {
            StatusMessage = "No tenés permiso para anular.";
            return;
        }

        var row = SelectedRow;
        if (row is null || row.Id == Guid.Empty)
        {
            StatusMessage = "Elegí una pesada de la lista.";
            return;
        }

        await using var db = _createDbContext();
        var weighing = await db.Weighings.FirstOrDefaultAsync(w => w.Id == row.Id);
        if (weighing is null)
        {
            StatusMessage = "No se encontró esa pesada (¿se borró la base?).";
            return;
        }

        // The status is checked against the freshly loaded entity, not the grid row, because the
        // row may be out of date since the last search.
        if (weighing.Status != WeighingStatus.PendienteDeSalida)
        {
            // Acá solo se anula una entrada todavía en planta.
            StatusMessage = "Acá solo se puede anular una entrada en planta (sin salida). Para anular un " +
                            "ticket ya registrado, próximamente.";
            return;
        }

        // Plate and local HH:mm time are worked out once and reused in the prompt, the audit entry
        // and the status message.
        var truck = string.IsNullOrWhiteSpace(weighing.TruckPlate) ? "(sin patente)" : weighing.TruckPlate;
        var hora = weighing.Timestamp.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        // If the user declines, the method returns with nothing changed and no status message.
        if (!_userPrompt.Confirm(
                $"Vas a anular el ingreso de {truck} de las {hora} y sacar el camión de planta.\n\n" +
                "La entrada no se borra (queda como anulada en los reportes) y no mueve stock.\n\n" +
                "¿Confirmás?",
                "Anular ingreso"))
            return;

        try
        {
            // Annul and save share one try; if either throws, the message shows the error and no
            // audit entry is written.
            weighing.Annul("Ingreso anulado desde Reportes por " + (_user?.DisplayName ?? "operador") + ".");
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo anular el ingreso: " + ex.Message;
            return;
        }

        // The audit entry is written only after SaveChangesAsync has succeeded, and it records the
        // entry weight with up to two decimals.
        if (_audit is not null)
        {
            await _audit.RegistrarAsync(AuditCategoria.Anulacion,
                $"Anuló el ingreso de {truck} de las {hora} (entrada {weighing.EntryWeight:0.##} kg) — " +
                $"camión sacado de planta.");
        }

        StatusMessage = $"Ingreso de {truck} anulado — el camión salió de planta.";
        // Searching again refreshes the grid, so the annulled entry no longer shows as pending.
        await SearchAsync();
    }

    // Corré la búsqueda y pedí los mismos datos relacionados, igual que el botón Buscar.
    private async Task ExportAsync()
    {
        // Same second check as SearchAsync, since CanExecute is only a UI gate.
        if (!CanExport)
        {
            StatusMessage = "Permiso insuficiente para exportar reportes.";
            return;
        }

        await using var db = _createDbContext();
        var (results, error) = await ObtenerResultadosAsync(db);
        if (results is null)
        {
            // Unlike SearchAsync, a filter error here leaves the grid's rows untouched.
            StatusMessage = error ?? "";
            return;
        }
        var (products, users) = await LoadLookupsAsync(db);
        // Whole tables are loaded into Id-keyed dictionaries so the per-weighing lambda below only
        // does in-memory lookups.
        var clients = (await db.Clients.ToListAsync()).ToDictionary(c => c.Id);
        var carriers = (await db.Carriers.ToListAsync()).ToDictionary(c => c.Id);
        var productLabels = await CustomLabelsAsync(db, CustomFieldTarget.Producto);
        var clientLabels = await CustomLabelsAsync(db, CustomFieldTarget.Cliente);
        var carrierLabels = await CustomLabelsAsync(db, CustomFieldTarget.Transportista);
        IReadOnlyDictionary<string, string> catalogNamesByKey =
            (await db.Catalogs.ToListAsync()).ToDictionary(c => c.Key, c => c.Name);
        IReadOnlyDictionary<Guid, CatalogRecord> recordsById =
            (await db.CatalogRecords.ToListAsync()).ToDictionary(r => r.Id);
        // Same rows as the screen, plus the per-target custom-field labels and catalog captures,
        // written as a UTF-8 file with BOM.
        var csv = WeighingCsvExporter.Export(results.Select(weighing =>
        {
            // A weighing with no product, client or carrier id, or one whose id is not in the
            // loaded table, gets null and empty custom-field text for it.
            var product = weighing.ProductId is { } pid && products.TryGetValue(pid, out var p) ? p : null;
            var client = weighing.ClientId is { } cid && clients.TryGetValue(cid, out var cl) ? cl : null;
            var carrier = weighing.CarrierId is { } crid && carriers.TryGetValue(crid, out var cr) ? cr : null;
            return WeighingReportRow.From(
                weighing,
                product,
                users.TryGetValue(weighing.UserId, out var u) ? u : null,
                CustomFieldSummary.Build(product?.CustomData, productLabels),
                CustomFieldSummary.Build(client?.CustomData, clientLabels),
                CustomFieldSummary.Build(carrier?.CustomData, carrierLabels),
                BuildCatalogSummary(weighing.CatalogData, catalogNamesByKey, recordsById));
        }));

        // CreateDirectory does nothing when the reportes folder already exists.
        var dir = Path.Combine(_settingsDirectory, "reportes");
        Directory.CreateDirectory(dir);
        // The file name carries the local time down to the second, so separate exports normally
        // get separate files.
        var outputPath = Path.Combine(dir, $"pesadas_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        // The UTF-8 encoding is built with the identifier enabled so the file starts with a BOM.
        await File.WriteAllTextAsync(outputPath, csv, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        StatusMessage = $"Exportado: {outputPath} ({results.Count} fila(s)).";
    }

    private static async Task<(Dictionary<Guid, Product> Products, Dictionary<Guid, User> Users)> LoadLookupsAsync(
        PesajeDbContext db)
    {
        // Shared by search and export; each table is read in full and keyed by Id.
        var products = (await db.Products.ToListAsync()).ToDictionary(p => p.Id);
        var users = (await db.Users.ToListAsync()).ToDictionary(u => u.Id);
        return (products, users);
    }

    /// <summary>This weighing's catalog-picker captures rendered as "Label:
    /// Code" pairs — empty when none are set. A value that doesn't resolve to a known
    /// record is skipped rather than treated as an error.</summary>
    private static string BuildCatalogSummary(
        string? catalogDataJson,
        IReadOnlyDictionary<string, string> namesByKey,
        IReadOnlyDictionary<Guid, CatalogRecord> recordsById)
    {
        // No captured values, including a null JSON, gives an empty summary.
        var values = CustomValues.Parse(catalogDataJson);
        if (values.Count == 0)
            return "";

        var parts = new List<string>();
        foreach (var (key, valueText) in values)
        {
            // A value that is not a Guid, or a Guid with no matching catalog record, is skipped.
            if (!Guid.TryParse(valueText, out var recordId) || !recordsById.TryGetValue(recordId, out var record))
                continue;
            // A catalog key with no catalog name falls back to showing the raw key as its label.
            var label = namesByKey.TryGetValue(key, out var name) ? name : key;
            parts.Add($"{label}: {record.Code}");
        }
        // Example: two resolved captures give "Silo: S1  ·  Lote: L7", with two spaces on each
        // side of the dot.
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Only active definitions for the target are kept, ordered by Order then Label. The query
    /// projects to an anonymous type and converts to tuples after ToListAsync because C# tuple
    /// literals can't appear inside an expression tree.
    /// </summary>
    private static async Task<List<(string Key, string Label)>> CustomLabelsAsync(
        PesajeDbContext db, CustomFieldTarget target) =>
        (await db.CustomFieldDefinitions
            .Where(f => f.Target == target && f.IsActive)
            .OrderBy(f => f.Order)
            .ThenBy(f => f.Label)
            .Select(f => new { f.Key, f.Label })
            .ToListAsync())
        .Select(f => (f.Key, f.Label))
        .ToList();
}
