using System.Text;
using Albatross.App.Comm;
using Albatross.App.Config;
using Albatross.App.Mvvm;
using Albatross.App.Printing;
using Albatross.App.ViewModels;
using Albatross.Comm.Transport;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.Vehiculos;
using Albatross.Core.Tickets;
using Albatross.Data;
using Albatross.Logging;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Tests.App;

public sealed class WeighingViewModelTests : IDisposable
{
    /// <summary>
    /// A fixed clock keeps saved dates independent of the machine's time.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 10, 0, 0, TimeSpan.FromHours(-3));
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pesaje-" + Guid.NewGuid().ToString("N"));
    private readonly Func<PesajeDbContext> _create;
    private readonly IndicatorStandIn _indicator = new();
    private readonly RecordingPrinter _printer = new();
    private readonly Product _product = Product.Create("P1", "Piedra partida");
    private readonly Deposito _deposito = Deposito.Create("Playa 1");

    public WeighingViewModelTests()
    {
        // The default scale reads frames such as "030000S\r": the weight in columns 0-5 and the
        // status in column 6, where M means moving.
        Directory.CreateDirectory(_dir);
        IndicatorConnectionSettingsStore.Save(_dir, new IndicatorConnectionSettings(UseDelimitedFraming: true,
            GrossStart: 0, GrossLength: 6, ImpliedDecimalDigits: 0, StatusPosition: 6, StatusMotionChars: "M"));
        _create = PesajeDatabase.Open(_dir);
        using var db = _create();
        db.Products.Add(_product);
        db.Depositos.Add(_deposito);
        db.SaveChanges();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and deleting the folder would
        // then fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<WeighingViewModel> OpenAsync(bool stock = false)
    {
        await using var db = _create();
        var user = await db.Users.SingleAsync();
        var profile = await db.Profiles.SingleAsync();
        var vm = new WeighingViewModel(user, profile, _create, a => a(), _dir,
            new IndicatorConnectionService(_ => _indicator), NullErrorLog.Instance,
            tieneModuloStock: stock, tieneModuloRecetas: false, clock: () => Now,
            userPrompt: new AlwaysYes(), printer: _printer);
        // Connecting first means frames sent afterwards reach the view model's reading.
        await vm.AutoConnectAsync();
        await vm.LoadAsync();
        return vm;
    }

    private async Task<bool> WeighAsync(WeighingViewModel vm, string frame)
    {
        // Send raises DataReceived on the calling thread before SaveAsync runs.
        _indicator.Send(frame);
        return await vm.SaveAsync();
    }

    [Fact]
    public async Task SimpleWeighing_FromStableReading_SavesNumberedTicketsAndPrintsThem()
    {
        await using var vm = await OpenAsync();
        vm.Mode = WeighingMode.Simple;

        vm.SelectedProduct = vm.Products.Single();
        Assert.True(await WeighAsync(vm, "001234S\r"), vm.StatusMessage);
        // The product is chosen again here, so this test does not depend on the selection
        // surviving a save.
        vm.SelectedProduct = vm.Products.Single();
        Assert.True(await WeighAsync(vm, "002000S\r"), vm.StatusMessage);

        await using var db = _create();
        var saved = await db.Weighings.OrderBy(w => w.TicketNumber).ToListAsync();
        // In an empty database tickets are numbered from 1 in save order.
        Assert.Equal(new[] { 1L, 2L }, saved.Select(w => w.TicketNumber!.Value));
        // With no implied decimals, the frame "001234" weighs 1234.
        Assert.Equal(new[] { 1234m, 2000m }, saved.Select(w => w.Net));
        Assert.All(saved, w => Assert.Equal(_product.Id, w.ProductId));
        Assert.Equal(new[] { "Ticket 1", "Ticket 2" }, _printer.Titles);
        // Recent weighings are listed newest first.
        Assert.Equal(new[] { "2", "1" }, vm.RecentWeighings.Select(r => r.TicketNumber));
    }

    [Fact]
    public async Task Entry_LeavesPendingTruck_ThatTheExitClosesWithTheNet()
    {
        await using var vm = await OpenAsync();
        vm.Mode = WeighingMode.Entrada;
        vm.SelectedProduct = vm.Products.Single();
        // The plate is typed in lower case with spaces.
        vm.TruckPlate = "ab 123 cd";
        Assert.True(await WeighAsync(vm, "030000S\r"), vm.StatusMessage);
        var pending = Assert.Single(vm.PendingEntries);
        Assert.Equal(30000m, pending.EntryWeight);

        vm.Mode = WeighingMode.Salida;
        vm.SelectedPending = pending;
        Assert.True(await WeighAsync(vm, "012000S\r"), vm.StatusMessage);

        Assert.Empty(vm.PendingEntries);
        await using var db = _create();
        var closed = await db.Weighings.SingleAsync();
        Assert.Equal(WeighingStatus.Registrada, closed.Status);
        // The entry weight becomes the gross and the exit reading the tare: 30000 - 12000 = 18000.
        Assert.Equal((30000m, 12000m, 18000m), (closed.Gross, closed.Tare, closed.Net));
        // Entry and exit are one record, numbered when it closes.
        Assert.Equal(1, closed.TicketNumber);
    }

    [Fact]
    public async Task WithStock_WeighingPostsItsMovement_AndAnnullingReversesIt()
    {
        await using var vm = await OpenAsync(stock: true);
        vm.Mode = WeighingMode.Simple;
        vm.SelectedProduct = vm.Products.Single();
        vm.SelectedDeposito = vm.Depositos.Single();
        // With the stock module on, the direction starts as Ingreso.
        Assert.Equal(StockSentidoOpcion.Ingreso, vm.SentidoStock);
        Assert.True(await WeighAsync(vm, "001500S\r"), vm.StatusMessage);

        await using (var db = _create())
        {
            var movement = await db.StockMovements.SingleAsync();
            // The movement's quantity is the weighing's net, 1500.
            Assert.Equal((StockMovementKind.Ingreso, 1500m, _deposito.Id), (movement.Kind, movement.Quantity, movement.DepositoId));
        }

        vm.SelectedRecent = vm.RecentWeighings.Single();
        await vm.AnnulAsync();

        await using (var db = _create())
        {
            Assert.Equal(WeighingStatus.Anulada, (await db.Weighings.SingleAsync()).Status);
            var movements = await db.StockMovements.ToListAsync();
            // Annulling adds a reversing movement and keeps the original, so the signed sum comes
            // back to 0.
            Assert.Equal(2, movements.Count);
            Assert.Equal(0m, movements.Sum(m => m.SignedQuantity));
        }
    }

    [Fact]
    public async Task SimpleWeighingOfAPlate_UsesItsStoredTare_OrAsksForItWhenThereIsNone()
    {
        await using var vm = await OpenAsync();
        vm.Mode = WeighingMode.Simple;
        var asked = new List<string>();
        vm.SolicitaCapturarTaraDeVehiculo += (_, plate) => asked.Add(plate);
        vm.SelectedProduct = vm.Products.Single();
        vm.TruckPlate = "AB 123 CD";

        // With no stored tare for the plate, the save is refused and the plate is reported as
        // typed.
        Assert.False(await WeighAsync(vm, "030000S\r"));
        Assert.Equal(new[] { "AB 123 CD" }, asked);

        await using (var db = _create())
        {
            // "ab123cd" matches the typed "AB 123 CD", because plates compare by a key without
            // case or spaces.
            var vehiculo = Vehiculo.Create("ab123cd");
            vehiculo.RegistrarTara(11000m, (await db.Users.SingleAsync()).Id, Now);
            db.Vehiculos.Add(vehiculo);
            await db.SaveChangesAsync();
        }

        // The same frame is now saved with the stored tare: 30000 - 11000 = 19000.
        Assert.True(await WeighAsync(vm, "030000S\r"), vm.StatusMessage);
        await using (var db = _create())
        {
            var saved = await db.Weighings.SingleAsync();
            Assert.Equal((30000m, 11000m, 19000m), (saved.Gross, saved.Tare, saved.Net));
        }
    }

    [Fact]
    public async Task Saving_WithoutProductOrWithUnstableReading_IsRefusedWithTheScreenMessage()
    {
        await using var vm = await OpenAsync();
        vm.Mode = WeighingMode.Simple;

        Assert.False(await WeighAsync(vm, "001234S\r"));
        // The missing product is reported even though the reading is stable.
        Assert.Equal("Elegí el producto.", vm.StatusMessage);

        vm.SelectedProduct = vm.Products.Single();
        // "M" in the status column marks the reading as moving.
        Assert.False(await WeighAsync(vm, "001234M\r"));
        Assert.Equal("Balanza: el peso no está estable.", vm.StatusMessage);

        await using var db = _create();
        Assert.Empty(await db.Weighings.ToListAsync());
        // A refused save prints nothing.
        Assert.Empty(_printer.Titles);
    }

    [Fact]
    public async Task IndicatorWithoutStatus_IsWeighedAsRead()
    {
        // Presets such as VESTA or Kretz send no status byte, so the reading's stability stays Unknown.
        IndicatorConnectionSettingsStore.Save(_dir, new IndicatorConnectionSettings(UseDelimitedFraming: true,
            GrossStart: 0, GrossLength: 6, ImpliedDecimalDigits: 0));
        await using var vm = await OpenAsync();
        vm.Mode = WeighingMode.Simple;
        vm.SelectedProduct = vm.Products.Single();

        // This frame has no seventh column, so it carries no status.
        Assert.True(await WeighAsync(vm, "004321\r"), vm.StatusMessage);
        await using var db = _create();
        Assert.Equal(4321m, (await db.Weighings.SingleAsync()).Net);
    }

    [Fact]
    public async Task FieldHiddenAndCatalogAddedInConfiguracion_ShowOnTheNextLoad()
    {
        await using var vm = await OpenAsync();
        // The CTG field is shown until the configuration hides it.
        Assert.True(vm.ShowCtg);

        // Listing Ctg in the configuration hides that field.
        CamposPesadaStore.Save(_dir, new CamposPesadaConfig([CamposPesadaCatalogo.Ctg]));
        await using (var db = _create())
        {
            db.Catalogs.Add(Catalog.Create("Cereales", "Código", 0, appliesToWeighing: true));
            await db.SaveChangesAsync();
        }
        // Configuration changes only reach the screen when the data is loaded again.
        await vm.LoadAsync();

        Assert.False(vm.ShowCtg);
        Assert.Equal("Cereales", Assert.Single(vm.Catalogs).Name);
    }

    /// <summary>The scale's indicator, feeding frames to the connection as a serial port would.</summary>
    private sealed class IndicatorStandIn : ITransport
    {
        public bool IsOpen { get; private set; }
        public event EventHandler<ReadOnlyMemory<byte>>? DataReceived;
        public event EventHandler<Exception>? TransportError { add { } remove { } }

        public Task OpenAsync(CancellationToken cancellationToken = default)
        {
            IsOpen = true;
            return Task.CompletedTask;
        }

        public void Send(string frame) => DataReceived?.Invoke(this, Encoding.ASCII.GetBytes(frame));

        public ValueTask DisposeAsync()
        {
            IsOpen = false;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Confirmations, such as the one before annulling, are always accepted.
    /// </summary>
    internal sealed class AlwaysYes : IUserPrompt
    {
        public bool Confirm(string message, string title = "Albatross") => true;
    }

    /// <summary>
    /// Both print paths record the title and report success, so tests can check what was printed
    /// and in what order.
    /// </summary>
    private sealed class RecordingPrinter : ITicketPrinter
    {
        public List<string> Titles { get; } = [];

        public bool TryPrint(string ticketText, string documentTitle)
        {
            Titles.Add(documentTitle);
            return true;
        }

        public bool TryPrintA4(TicketSheet sheet, string? logoPath, string documentTitle)
        {
            Titles.Add(documentTitle);
            return true;
        }
    }
}
