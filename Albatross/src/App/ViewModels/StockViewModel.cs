/*
 * Keeps the stock screen's state: lookup lists, a balance grid rebuilt from stock movements, a
 * manual adjustment panel, and CSV exports. LoadAsync must run first, because it fills the deposit
 * filter and the adjustment pick lists and then triggers the first grid reload. After that,
 * changing SelectedDepositoFilter starts a new reload, and LastReload tracks the latest one. Every
 * operation opens and disposes its own database context from the factory, so no context is kept
 * between calls. Saving an adjustment adds one movement row, optionally writes an audit entry, and
 * rebuilds the grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Albatross.App.Audit;
using Albatross.App.Mvvm;
using Albatross.App.Stock;
using Albatross.Core.Pesaje;
using Albatross.Core.Reports;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Stock module: derived balance grid per product × depósito × owner,
/// deposit filter, manual adjustment (<see cref="StockMovement.Ajuste"/>, always kg),
/// and CSV export of balances and the kardex. No editable stock figure anywhere.
/// Permissions: <see cref="PermissionCatalog.VerStock"/> to view,
/// <see cref="PermissionCatalog.AjustarStock"/> to adjust.
/// </summary>
public sealed class StockViewModel : ObservableObject
{
    /// <summary>
    /// Each method calls this factory and disposes the context it gets, so reloads and exports
    /// never share a context.
    /// </summary>
    private readonly Func<PesajeDbContext> _createDbContext;
    /// <summary>
    /// Serves two purposes: the stock settings are loaded from it, and CSV exports are written to
    /// its "reportes" subfolder.
    /// </summary>
    private readonly string _settingsDirectory;
    /// <summary>
    /// Read once in the constructor, so a change to UsaDuenoDelMaterial only takes effect in a new
    /// view model.
    /// </summary>
    private readonly StockSettings _settings;
    /// <summary>
    /// When null, adjustments are still saved but no audit entry is written.
    /// </summary>
    private readonly AuditLog? _audit;

    public StockViewModel(Profile profile, Func<PesajeDbContext> createDbContext, string settingsDirectory,
        AuditLog? audit = null)
    {
        Profile = profile;
        _createDbContext = createDbContext;
        _settingsDirectory = settingsDirectory;
        _settings = StockSettingsStore.Load(settingsDirectory);
        _audit = audit;

        // The predicates are only CanExecute checks; SaveAdjustAsync checks the permission again
        // because it is public and can be called directly.
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        BeginAdjustCommand = new RelayCommand(BeginAdjust, () => CanAjustar);
        SaveAdjustCommand = new AsyncRelayCommand(SaveAdjustAsync, () => CanAjustar);
        CancelAdjustCommand = new RelayCommand(CloseAdjustPanel);
        ExportExistenciasCommand = new AsyncRelayCommand(ExportExistenciasAsync, () => CanVer);
        ExportKardexCommand = new AsyncRelayCommand(ExportKardexAsync, () => CanVer);
    }

    public Profile Profile { get; }
    public bool CanAjustar => Profile.HasPermission(PermissionCatalog.AjustarStock);
    public bool CanVer => Profile.HasPermission(PermissionCatalog.VerStock);
    /// <summary>
    /// This one switch controls whether owners are loaded, whether balances are split by owner, and
    /// whether an adjustment carries an owner.
    /// </summary>
    public bool ShowOwnerColumn => _settings.UsaDuenoDelMaterial;

    public ObservableCollection<StockBalanceRow> Balances { get; } = new();
    public ObservableCollection<DepositoFilterOption> DepositoFilters { get; } = new();

    private DepositoFilterOption? _selectedDepositoFilter;
    public DepositoFilterOption? SelectedDepositoFilter
    {
        get => _selectedDepositoFilter;
        set
        {
            // A reload starts only when the value actually changes. It is not awaited here; it is
            // stored in LastReload, and overlapping reloads are settled by the check inside
            // ReloadBalancesAsync.
            if (SetProperty(ref _selectedDepositoFilter, value))
                LastReload = ReloadBalancesAsync();
        }
    }

    public ICommand LoadCommand { get; }
    public ICommand BeginAdjustCommand { get; }
    public ICommand SaveAdjustCommand { get; }
    public ICommand CancelAdjustCommand { get; }
    public ICommand ExportExistenciasCommand { get; }
    public ICommand ExportKardexCommand { get; }

    /// <summary>Task for the latest reload (ReloadBalancesAsync); awaitable in tests.</summary>
    public Task LastReload { get; private set; } = Task.CompletedTask;

    // ---- Adjust panel state ----
    private bool _isAdjustPanelOpen;
    public bool IsAdjustPanelOpen { get => _isAdjustPanelOpen; private set => SetProperty(ref _isAdjustPanelOpen, value); }
    public ObservableCollection<Product> ProductsForAdjust { get; } = new();
    public ObservableCollection<Deposito> DepositosForAdjust { get; } = new();
    public ObservableCollection<Client> OwnersForAdjust { get; } = new();

    private Product? _adjustProduct;
    public Product? AdjustProduct { get => _adjustProduct; set => SetProperty(ref _adjustProduct, value); }
    private Deposito? _adjustDeposito;
    public Deposito? AdjustDeposito { get => _adjustDeposito; set => SetProperty(ref _adjustDeposito, value); }
    private Client? _adjustOwner;
    public Client? AdjustOwner { get => _adjustOwner; set => SetProperty(ref _adjustOwner, value); }
    private string _adjustDeltaText = "";
    /// <summary>Signed quantity in kg; positive = increase, negative = decrease.</summary>
    public string AdjustDeltaText { get => _adjustDeltaText; set => SetProperty(ref _adjustDeltaText, value); }
    private string _adjustReason = "";
    public string AdjustReason { get => _adjustReason; set => SetProperty(ref _adjustReason, value); }

    // ---- Status ----
    private string _statusMessage = "";
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    public async Task LoadAsync()
    {
        await using var db = _createDbContext();

        // The filter lists every depósito, including inactive ones, so their past movements can
        // still be viewed; only active ones are offered for adjustment.
        var depositos = await db.Depositos.OrderBy(d => d.Name).ToListAsync();
        DepositoFilters.Clear();
        // A null Id means no deposit filter: the search is not restricted to one depósito.
        DepositoFilters.Add(new DepositoFilterOption(null, "Todos los depósitos"));
        foreach (var d in depositos)
            DepositoFilters.Add(new DepositoFilterOption(d.Id, d.Name));

        DepositosForAdjust.Clear();
        foreach (var d in depositos.Where(d => d.IsActive))
            DepositosForAdjust.Add(d);

        ProductsForAdjust.Clear();
        foreach (var p in await db.Products.Where(p => p.IsActive).OrderBy(p => p.Code).ToListAsync())
            ProductsForAdjust.Add(p);

        OwnersForAdjust.Clear();
        // When owners are off, this list stays empty after the Clear above.
        if (ShowOwnerColumn)
            foreach (var c in await db.Clients.Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync())
                OwnersForAdjust.Add(c);

        // Sets the backing field, not the property, so this line does not start a reload of its
        // own; the notification is raised by hand and the reload runs explicitly below. A
        // selection from an earlier load is kept.
        _selectedDepositoFilter ??= DepositoFilters[0];
        OnPropertyChanged(nameof(SelectedDepositoFilter));

        LastReload = ReloadBalancesAsync();
        await LastReload;
    }

    /// <summary>Rebuilds the balance grid from all movements, filtered by the selected deposit.</summary>
    private async Task ReloadBalancesAsync()
    {
        await using var db = _createDbContext();
        // Captured before the awaits so the check below can tell whether the selection changed
        // while this reload was running.
        var filtro = SelectedDepositoFilter;
        var movements = await new EfStockMovementRepository(db).SearchAsync(
            new StockMovementFilter(DepositoId: filtro?.Id));
        var lines = StockBalanceService.Compute(movements, byDeposito: true,
            byOwner: ShowOwnerColumn);

        // Name maps are read in full on every reload. Rows are labelled "code — description".
        var productById = await db.Products.ToDictionaryAsync(p => p.Id, p => p.Code + " — " + p.Description);
        var depositoById = await db.Depositos.ToDictionaryAsync(d => d.Id, d => d.Name);
        var clientById = ShowOwnerColumn
            ? await db.Clients.ToDictionaryAsync(c => c.Id, c => c.Name)
            : new Dictionary<Guid, string>();

        // A reload overtaken by another filter change leaves the grid to the newer one.
        if (filtro != SelectedDepositoFilter) return;
        // Rows are sorted by deposit name, then by product label. A line with no depósito or an
        // unknown one sorts first, because its key is "".
        Balances.Clear();
        foreach (var line in lines
                     .OrderBy(l => depositoById.GetValueOrDefault(l.DepositoId ?? Guid.Empty, ""))
                     .ThenBy(l => productById.GetValueOrDefault(l.ProductId, "")))
        {
            // An owner id with no matching client shows as "(desconocido)"; a line without an
            // owner gets an empty string.
            var owner = line.OwnerClientId is { } oid ? clientById.GetValueOrDefault(oid, "(desconocido)") : "";
            Balances.Add(new StockBalanceRow(
                productById.GetValueOrDefault(line.ProductId, "(producto borrado)"),
                line.DepositoId is { } did ? depositoById.GetValueOrDefault(did, "(depósito borrado)") : "Todos",
                owner,
                line.Quantity,
                line.Unit));
        }
    }

    /// <summary>
    /// Clears every field so nothing from an earlier adjustment or status message carries into the
    /// new one.
    /// </summary>
    private void BeginAdjust()
    {
        AdjustProduct = null;
        AdjustDeposito = null;
        AdjustOwner = null;
        AdjustDeltaText = "";
        AdjustReason = "";
        StatusMessage = "";
        IsAdjustPanelOpen = true;
    }

    public async Task SaveAdjustAsync()
    {
        if (!CanAjustar) { StatusMessage = "Permiso insuficiente para ajustar stock."; return; }
        // Owner stays optional: a null AdjustOwner saves an adjustment without an owner.
        if (AdjustProduct is null || AdjustDeposito is null) { StatusMessage = "Elegí un producto y un depósito."; return; }
        // Tries the user's culture first, then invariant, so both "1,5" and "1.5" are accepted
        // under a comma-decimal locale. No thousands separator is allowed, so neither is read
        // as 15; under a dot-decimal locale "1,5" is refused.
        if (!decimal.TryParse(AdjustDeltaText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var delta)
            && !decimal.TryParse(AdjustDeltaText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out delta))
        { StatusMessage = "La cantidad no es un número válido."; return; }

        // Only ArgumentException is turned into a status message; any other exception, including
        // database errors, propagates to the caller.
        try
        {
            // The unit is always "kg", and the timestamp uses the local offset. The owner is sent
            // only when owners are on; otherwise it is null even if one was picked.
            var movement = StockMovement.Ajuste(AdjustProduct.Id, AdjustDeposito.Id, delta, "kg", DateTimeOffset.Now,
                AdjustReason, ShowOwnerColumn ? AdjustOwner?.Id : null);

            await using var db = _createDbContext();
            db.StockMovements.Add(movement);
            await db.SaveChangesAsync();
            // The audit entry is written only after SaveChangesAsync succeeds. The format shows
            // the sign and up to two decimals: 1.5 gives "+1.5", -2.25 gives "-2.25", and 1.234
            // gives "+1.23".
            if (_audit != null) await _audit.RegistrarAsync(Core.Audit.AuditCategoria.AjusteStock,
                $"Ajuste de stock: {delta:+0.##;-0.##} kg de {AdjustProduct.Code} — {AdjustProduct.Description} en {AdjustDeposito.Name}. Motivo: {AdjustReason}");
            StatusMessage = "Ajuste registrado.";
            // The status is set before the reload, and the reload is awaited directly without
            // touching LastReload, so the grid is rebuilt before this method returns.
            CloseAdjustPanel();
            await ReloadBalancesAsync();
        }
        catch (ArgumentException ex)
        {
            StatusMessage = "No se pudo ajustar: " + ex.Message;
        }
    }

    /// <summary>
    /// Only hides the panel; the typed values stay until BeginAdjust clears them.
    /// </summary>
    private void CloseAdjustPanel() => IsAdjustPanelOpen = false;

    // ---- Export ----

    private async Task ExportKardexAsync()
    {
        // Produces one CSV row per movement, using the same deposit filter as the grid.
        await using var db = _createDbContext();
        var movements = await new EfStockMovementRepository(db).SearchAsync(
            new StockMovementFilter(DepositoId: SelectedDepositoFilter?.Id));
        // Unknown products and depósitos get the "borrado" placeholders. Unknown owners or
        // tickets, and movements without them, get empty strings.
        var (productById, depositoById, clientById) = await NameMapsAsync(db);
        var ticketById = await TicketMapAsync(db, movements);

        var rows = movements.Select(m => StockMovementReportRow.From(m,
            productById.GetValueOrDefault(m.ProductId, "(producto borrado)"),
            depositoById.GetValueOrDefault(m.DepositoId, "(depósito borrado)"),
            m.OwnerClientId is { } oid ? clientById.GetValueOrDefault(oid, "") : "",
            m.WeighingId is { } wid ? ticketById.GetValueOrDefault(wid, "") : "")).ToList();

        // The row count is passed along only for the status message.
        var csv = StockKardexCsvExporter.Export(rows);
        StatusMessage = await WriteCsvAsync("kardex", csv, rows.Count);
    }

    private async Task ExportExistenciasAsync()
    {
        await using var db = _createDbContext();
        var movements = await new EfStockMovementRepository(db).SearchAsync(
            new StockMovementFilter(DepositoId: SelectedDepositoFilter?.Id));
        // Balances for export come from the uncompensated cross-check, not from the compensated
        // balance that builds the grid.
        var lines = StockBalanceService.ComputeCrossCheck(movements, byOwner: ShowOwnerColumn);
        var (productById, depositoById, clientById) = await NameMapsAsync(db);

        var rows = lines.Select(l => StockCrossCheckReportRow.From(l,
            productById.GetValueOrDefault(l.ProductId, "(producto borrado)"),
            l.DepositoId is { } did ? depositoById.GetValueOrDefault(did, "") : "Todos",
            l.OwnerClientId is { } oid ? clientById.GetValueOrDefault(oid, "") : "")).ToList();

        var csv = StockExistenciasCsvExporter.Export(rows);
        StatusMessage = await WriteCsvAsync("existencias", csv, rows.Count);
    }

    /// <summary>
    /// Client names are loaded even when owners are off; in that case the map is simply not needed.
    /// </summary>
    private static async Task<(Dictionary<Guid, string> ProductById, Dictionary<Guid, string> DepositoById,
        Dictionary<Guid, string> ClientById)> NameMapsAsync(PesajeDbContext db)
    {
        var productById = await db.Products.ToDictionaryAsync(p => p.Id, p => p.Code + " — " + p.Description);
        var depositoById = await db.Depositos.ToDictionaryAsync(d => d.Id, d => d.Name);
        var clientById = await db.Clients.ToDictionaryAsync(c => c.Id, c => c.Name);
        return (productById, depositoById, clientById);
    }

    /// <summary>Ticket numbers for the linked weighings, so the kardex can show "ticket N°".</summary>
    private static async Task<Dictionary<Guid, string>> TicketMapAsync(PesajeDbContext db,
        IReadOnlyList<StockMovement> movements)
    {
        // Duplicate weighing ids are removed before the IN query. When no movement is linked to a
        // weighing, the database query is skipped.
        var ids = movements.Where(m => m.WeighingId is not null).Select(m => m.WeighingId!.Value).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        // A weighing without a ticket number maps to "", and the number is formatted with the
        // invariant culture.
        return await db.Weighings.Where(w => ids.Contains(w.Id))
            .ToDictionaryAsync(w => w.Id, w => w.TicketNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
    }

    private async Task<string> WriteCsvAsync(string prefix, string csv, int count)
    {
        // CreateDirectory does nothing if the folder already exists.
        var outDir = Path.Combine(_settingsDirectory, "reportes");
        Directory.CreateDirectory(outDir);
        // The file name has one-second resolution, so two exports of the same kind in the same
        // second get the same path, and the second write replaces the first.
        var outputPath = Path.Combine(outDir, $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        // Written as UTF-8 with a byte order mark so that the accented text in the rows can be
        // read as UTF-8.
        await File.WriteAllTextAsync(outputPath, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return $"Exportado: {outputPath} ({count} fila(s)).";
    }
}
