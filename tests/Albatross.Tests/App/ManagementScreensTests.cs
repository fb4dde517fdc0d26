using System.Globalization;
using System.Windows.Input;
using Albatross.App.Company;
using Albatross.App.Config;
using Albatross.App.Mvvm;
using Albatross.App.Printing;
using Albatross.App.ViewModels;
using Albatross.Comm.Models;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Tests.App;

/// <summary>Each administration screen's job, driven through its view model on a temporary database.</summary>
public sealed class ManagementScreensTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pantallas-" + Guid.NewGuid().ToString("N"));
    private readonly Func<PesajeDbContext> _db;
    private readonly User _admin;
    private readonly Profile _perfil;

    public ManagementScreensTests()
    {
        _db = PesajeDatabase.Open(_dir);
        using var db = _db();
        _admin = db.Users.Single();
        _perfil = db.Profiles.Single();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    // Runs a command the way the view does, awaiting the asynchronous ones.
    private static Task Run(ICommand command, object? parameter = null)
    {
        if (command.GetType().GetMethod(nameof(AsyncRelayCommand.ExecuteAsync)) is { } asincrono)
            return (Task)asincrono.Invoke(command, [parameter])!;
        command.Execute(parameter);
        return Task.CompletedTask;
    }

    private async Task<T> Add<T>(T entity) where T : class
    {
        await using var db = _db();
        db.Add(entity);
        await db.SaveChangesAsync();
        return entity;
    }

    [Fact]
    public async Task Products_AreCreated()
    {
        var vm = new ProductsViewModel(_perfil, _db);
        await Run(vm.BeginAddCommand);
        vm.FormCode = "P1";
        vm.FormDescription = "Maíz";
        await Run(vm.SaveCommand);

        var fila = Assert.Single(vm.Products);
        Assert.Equal(("P1", "Maíz", "kg"), (fila.Code, fila.Description, fila.Unit));
    }

    [Fact]
    public async Task Products_SavedWithoutTheRecipesModule_KeepTheirRecipe()
    {
        var producto = await Add(Product.Create("HA", "Hormigón"));
        var receta = Receta.Create(producto.Id, RecetaModo.Mezcla);
        receta.AgregarNoInventariado("Agua", 100, "%");
        await Add(receta);

        var vm = new ProductsViewModel(_perfil, _db, recetasEnabled: false);
        await Run(vm.LoadCommand);
        await Run(vm.EditCommand, vm.Products.Single());
        vm.FormDescription = "Hormigón H21";
        await Run(vm.SaveCommand);

        await using var db = _db();
        Assert.Equal("Hormigón H21", (await db.Products.SingleAsync()).Description);
        Assert.Equal(1, await db.Recetas.CountAsync(r => r.ProductoTerminadoId == producto.Id));
    }

    [Fact]
    public async Task Products_EditedUnderACommaDecimalLocale_ReadTheRecipesDotsAsDecimalPoints()
    {
        var producto = await Add(Product.Create("HA", "Hormigón"));
        var receta = Receta.Create(producto.Id, RecetaModo.Cantidades, densidad: 2.4m, mermaPorcentaje: 2.5m);
        receta.AgregarNoInventariado("Agua", 1.5m, "l");
        await Add(receta);
        var cultura = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-AR");
        try
        {
            var vm = new ProductsViewModel(_perfil, _db, recetasEnabled: true);
            await Run(vm.LoadCommand);
            // The editor shows the saved density and waste as "2.4" and "2.5"; a component is typed the same way.
            await Run(vm.EditCommand, vm.Products.Single());
            vm.Receta.EsComponenteInventariado = false;
            vm.Receta.AddNombreLibre = "Aditivo";
            vm.Receta.AddValorText = "0.25";
            vm.Receta.AddComponenteCommand.Execute(null);
            await Run(vm.SaveCommand);
        }
        finally { CultureInfo.CurrentCulture = cultura; }

        await using var db = _db();
        var guardada = await db.Recetas.Include(r => r.Items).SingleAsync();
        Assert.Equal((2.4m, 2.5m), (guardada.Densidad!.Value, guardada.MermaPorcentaje!.Value));
        Assert.Equal([0.25m, 1.5m], guardada.Items.Select(i => i.Valor).Order());
    }

    [Fact]
    public async Task ClientsAndCarriers_AreCreated_WithTheCustomFieldsOfTheirOwnTarget()
    {
        await Add(CustomFieldDefinition.Create(CustomFieldTarget.Cliente, "Zona", CustomFieldType.Texto));
        await Add(CustomFieldDefinition.Create(CustomFieldTarget.Transportista, "Flota", CustomFieldType.Numero));
        var vm = new ClientsAndCarriersViewModel(_perfil, _db);

        await Run(vm.BeginAddClientCommand);
        vm.FormClientName = "Acopio Sur";
        Assert.Equal("Zona", Assert.Single(vm.ClientCustomFields.Items).Label);
        vm.ClientCustomFields.Items[0].Value = "Norte";
        await Run(vm.SaveClientCommand);

        await Run(vm.BeginAddCarrierCommand);
        vm.FormCarrierName = "Transportes Ruta 5";
        Assert.Equal("Flota", Assert.Single(vm.CarrierCustomFields.Items).Label);
        await Run(vm.SaveCarrierCommand);

        var cliente = Assert.Single(vm.Clients);
        Assert.Equal("Acopio Sur", cliente.Name);
        Assert.Contains("Norte", cliente.CustomSummary);
        Assert.Equal("Transportes Ruta 5", Assert.Single(vm.Carriers).Name);
    }

    [Fact]
    public async Task UsersAndProfiles_CreateAProfileWithItsPermissions_AndAUserInIt()
    {
        var vm = new UsersAndProfilesViewModel(_db);
        await Run(vm.LoadCommand);
        vm.NewProfileName = "Balanza";
        vm.AvailablePermissions.Single(p => p.Permission == PermissionCatalog.RegistrarPesadas).IsSelected = true;
        await Run(vm.CreateProfileCommand);

        vm.SelectedProfileForNewUser = vm.Profiles.Single(p => p.Name == "Balanza");
        vm.NewUsername = "ana";
        vm.NewDisplayName = "Ana";
        await vm.CreateUserAsync("clave-de-ana");

        Assert.Equal("Balanza", vm.Users.Single(u => u.Username == "ana").ProfileName);
        await using var db = _db();
        var perfil = await db.Profiles.SingleAsync(p => p.Name == "Balanza");
        Assert.True(perfil.HasPermission(PermissionCatalog.RegistrarPesadas));
        Assert.False(perfil.HasPermission(PermissionCatalog.AdministrarUsuarios));
    }

    [Fact]
    public async Task Depositos_AreCreated()
    {
        var vm = new DepositosViewModel(_perfil, _db);
        await Run(vm.BeginAddCommand);
        vm.FormName = "Playa norte";
        vm.FormDescription = "Acopio a cielo abierto";
        await Run(vm.SaveCommand);

        Assert.Equal("Playa norte", Assert.Single(vm.Depositos).Name);
    }

    [Fact]
    public async Task CatalogsAndRecords_ATableWithAColumn_GetsARowWithItsValue()
    {
        var tablas = new CatalogsViewModel(_perfil, _db);
        await Run(tablas.BeginAddCatalogCommand);
        tablas.FormCatalogName = "Cereales";
        tablas.FormCatalogCodeLabel = "Especie";
        await Run(tablas.SaveCatalogCommand);
        tablas.SelectedCatalog = Assert.Single(tablas.Catalogs);
        tablas.FormColumnLabel = "Humedad";
        tablas.FormColumnType = CustomFieldType.Numero;
        await Run(tablas.SaveColumnCommand);
        Assert.Equal("1 columna(s) · 0 fila(s)", Assert.Single(tablas.Catalogs).CountsDisplay);

        var filas = new CatalogRecordsViewModel(_perfil, _db);
        await Run(filas.LoadCommand);
        filas.SelectedCatalog = Assert.Single(filas.AvailableCatalogs);
        await Run(filas.BeginAddCommand);
        filas.FormCode = "Trigo";
        Assert.Equal("Humedad", Assert.Single(filas.CustomFields.Items).Label);
        filas.CustomFields.Items[0].Value = "14";
        await Run(filas.SaveCommand);

        var fila = Assert.Single(filas.Records);
        Assert.Equal("Trigo", fila.Code);
        Assert.Contains("14", fila.CustomSummary);

        // Another row cannot be given a code the table already has.
        await Run(filas.BeginAddCommand);
        filas.FormCode = "Maíz";
        await Run(filas.SaveCommand);
        await Run(filas.EditCommand, filas.Records.Single(r => r.Code == "Maíz"));
        filas.FormCode = "trigo";
        await Run(filas.SaveCommand);
        Assert.StartsWith("Ya existe una fila con Especie \"trigo\"", filas.StatusMessage);
        Assert.Equal(["Maíz", "Trigo"], filas.Records.Select(r => r.Code).Order());
    }

    [Fact]
    public async Task CustomFields_AListNeedsOptions_AndIsSavedWithThem()
    {
        var vm = new CustomFieldsViewModel(_perfil, _db);
        await Run(vm.LoadCommand);
        vm.FormLabel = "Rubro";
        vm.FormType = CustomFieldType.Lista;
        Assert.True(vm.ShowOptions);
        await Run(vm.SaveCommand);
        Assert.Equal("Un campo de tipo lista necesita al menos una opción (una por línea).", vm.StatusMessage);

        vm.FormOptions = "Granos\nFertilizantes";
        await Run(vm.SaveCommand);

        var campo = Assert.Single(vm.Fields);
        Assert.Equal(("Rubro", CustomFieldType.Lista, CustomFieldTarget.Cliente), (campo.Label, campo.Type, campo.Target));
        Assert.Contains("Fertilizantes", campo.Options);
    }

    [Fact]
    public async Task Vehicles_AreRegisteredWithATare_AndGetANewOne()
    {
        var vm = new VehiculosViewModel(_admin, _perfil, _db);
        await Run(vm.BeginAddCommand);
        vm.FormPlate = "ab 123 cd";
        vm.FormTara = "12500";
        await Run(vm.SaveCommand);
        Assert.Equal(12500m, Assert.Single(vm.Vehiculos).TaraActualKg);

        await Run(vm.BeginNuevaTaraCommand, vm.Vehiculos[0]);
        vm.FormTara = "12800";
        await Run(vm.SaveCommand);

        var vehiculo = Assert.Single(vm.Vehiculos);
        Assert.Equal((12800m, 2), (vehiculo.TaraActualKg, vehiculo.CantidadRegistros));
    }

    [Fact]
    public async Task CompanyInfo_IsSavedForTheTickets()
    {
        var vm = new CompanyInfoViewModel(_dir);
        vm.FormBusinessName = "  Acopio Sur SA ";
        vm.FormTaxId = "30-12345678-9";
        vm.FormAddress = " ";
        await Run(vm.SaveCommand);

        var guardada = CompanyInfoStore.Load(_dir);
        Assert.Equal(("Acopio Sur SA", "30-12345678-9", null), (guardada.BusinessName, guardada.TaxId, guardada.Address));
    }

    [Fact]
    public async Task WeighingFields_HiddenOnesAreSaved()
    {
        var vm = new CamposPesadaViewModel(_dir, _perfil);
        var campo = vm.Campos[0];
        campo.Visible = false;
        await Run(vm.SaveCommand);

        var recargada = new CamposPesadaViewModel(_dir, _perfil);
        Assert.False(recargada.Campos.Single(c => c.Clave == campo.Clave).Visible);
        Assert.All(recargada.Campos.Where(c => c.Clave != campo.Clave), c => Assert.True(c.Visible));
    }

    private sealed class Impresoras(params string[] nombres) : IPrinterCatalog
    {
        public IReadOnlyList<string> GetInstalledPrinterNames() => nombres;
    }

    [Fact]
    public async Task PrinterSettings_AreSaved_AndAPrinterNoLongerInstalledIsAskedEachTime()
    {
        var vm = new PrinterSettingsViewModel(_dir, new Impresoras("Oficina"), _ => { });
        await Run(vm.LoadCommand);
        vm.SelectedPrinter = "Oficina";
        vm.FormatoA4 = true;
        vm.Titulo = "Remito de pesaje";
        await Run(vm.SaveCommand);

        var recargada = new PrinterSettingsViewModel(_dir, new Impresoras("Oficina"), _ => { });
        await Run(recargada.LoadCommand);
        Assert.Equal(("Oficina", true, "Remito de pesaje"), (recargada.SelectedPrinter, recargada.FormatoA4, recargada.Titulo));

        var sinEsa = new PrinterSettingsViewModel(_dir, new Impresoras("Depósito"), _ => { });
        await Run(sinEsa.LoadCommand);
        Assert.Equal(PrinterSettingsViewModel.AskEachTimeOption, sinEsa.SelectedPrinter);
    }

    [Fact]
    public async Task Reports_SearchByStatus_AndExportTheResultAsCsv()
    {
        var lectura = new WeightReading(30000, 12000, 18000, "kg", StabilityState.Stable, DateTimeOffset.Now);
        await Add(Weighing.Register(lectura, _admin.Id, details: new WeighingDetails(TruckPlate: "AA111AA")));
        await Add(Weighing.RegisterEntry(28000, "kg", _admin.Id, null, new WeighingDetails(TruckPlate: "BB222BB")));

        var vm = new ReportsViewModel(_perfil, _db, _dir, openFile: _ => { }, user: _admin, userPrompt: new WeighingViewModelTests.AlwaysYes());
        vm.StatusFilter = "P";
        await Run(vm.SearchCommand);
        var fila = Assert.Single(vm.Rows);
        Assert.Equal(("BB222BB", "PendienteDeSalida", "28000"), (fila.TruckPlate, fila.Status, fila.EntryWeight));

        vm.StatusFilter = "";
        await Run(vm.ExportCommand);
        var csv = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_dir, "reportes"), "pesadas_*.csv")));
        Assert.Contains("AA111AA", csv);
        Assert.Contains("BB222BB", csv);
    }

    [Fact]
    public async Task Stock_AnAdjustmentChangesTheBalance_AndTheKardexIsExported()
    {
        var producto = await Add(Product.Create("P1", "Arena"));
        var deposito = await Add(Deposito.Create("Playa"));
        await Add(StockMovement.Ingreso(producto.Id, deposito.Id, 1000, "kg", DateTimeOffset.Now.AddHours(-1)));

        var vm = new StockViewModel(_perfil, _db, _dir);
        await vm.LoadAsync();
        Assert.Equal(1000m, Assert.Single(vm.Balances).Quantity);

        await Run(vm.BeginAdjustCommand);
        vm.AdjustProduct = vm.ProductsForAdjust.Single();
        vm.AdjustDeposito = vm.DepositosForAdjust.Single();
        vm.AdjustDeltaText = "-200";
        vm.AdjustReason = "Merma por lluvia";
        await vm.SaveAdjustAsync();
        Assert.Equal(800m, Assert.Single(vm.Balances).Quantity);

        await Run(vm.ExportKardexCommand);
        var kardex = File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(_dir, "reportes"), "kardex_*.csv")));
        Assert.Equal(4, kardex.Length); // sep line, header and the two movements
        Assert.Contains(kardex, l => l.Contains("Merma por lluvia"));

        // Under a comma-decimal locale a dot is still read as the decimal point.
        var cultura = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-AR");
        try
        {
            await Run(vm.BeginAdjustCommand);
            (vm.AdjustProduct, vm.AdjustDeposito, vm.AdjustDeltaText, vm.AdjustReason) = (vm.ProductsForAdjust.Single(), vm.DepositosForAdjust.Single(), "0.5", "Redondeo");
            await vm.SaveAdjustAsync();
        }
        finally { CultureInfo.CurrentCulture = cultura; }
        Assert.Equal(800.5m, Assert.Single(vm.Balances).Quantity);
    }

    [Fact]
    public async Task Templates_TheCatalogTemplateInstallsItsTicketTexts_WhichPrintTheWeighing()
    {
        var vm = new AplicarPlantillaViewModel(_perfil, _db, _dir);
        await vm.LoadAsync();
        vm.SelectedPlantilla = Assert.Single(vm.Plantillas);
        await Run(vm.AplicarCommand);
        await Run(vm.AplicarCommand);

        Assert.Equal("Aplicada (v1)", Assert.Single(vm.Plantillas).Estado);
        Assert.Contains("ticket-entrada.txt, ticket-salida.txt", vm.StatusMessage);
        var templates = Path.Combine(_dir, TicketDocuments.TemplatesFolder);
        Assert.Equal(["ticket-entrada.txt", "ticket-salida.txt"], Directory.GetFiles(templates).Select(Path.GetFileName).Order());
        // The second apply kept the texts it replaced, as the designer's Save does.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(templates, "respaldo-plantillas")).Length);

        var pesada = await Add(Weighing.Importada(57, DateTimeOffset.Now, _admin.Id, 30000, 10000, 20000, "kg", WeighingStatus.Registrada));
        await using var db = _db();
        var ticket = File.ReadAllText(await TicketDocuments.GuardarTextoAsync(db, pesada, "admin", _dir, PrinterSettings.PlantillaSalidaPredeterminada));
        Assert.Contains("Ticket N° 57", ticket);
        Assert.Contains("Neto: 20000 kg", ticket);
    }
}
