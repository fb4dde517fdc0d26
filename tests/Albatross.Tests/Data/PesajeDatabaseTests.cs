using Albatross.Core.Abstractions;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.Vehiculos;
using Albatross.Core.Security;
using Albatross.Core.Users;
using Albatross.Data;
using Albatross.Data.Migracion;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Tests.Data;

public sealed class PesajeDatabaseTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pesaje-" + Guid.NewGuid().ToString("N"));
    private readonly Func<PesajeDbContext> _create;

    /// <summary>
    /// Opening creates the folder, the database file, the schema and the administrator.
    /// </summary>
    public PesajeDatabaseTests() => _create = PesajeDatabase.Open(_dir);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, and deleting the folder would then
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task FirstOpen_CreatesSchemaAndAdministrator_WhoSignsInOnlyWithHisPassword()
    {
        Assert.True(File.Exists(Path.Combine(_dir, PesajeDatabase.FileName)));
        await using var db = _create();
        var auth = new AuthenticationService(new EfUserRepository(db), new EfProfileRepository(db), new Pbkdf2PasswordHasher());

        // These are the credentials of the administrator created on first open.
        var signedIn = await auth.AuthenticateAsync("admin", "cambiar-ahora");
        Assert.NotNull(signedIn);
        Assert.True(signedIn.Value.Profile.IsBuiltIn);
        // A wrong password gives null rather than an exception.
        Assert.Null(await auth.AuthenticateAsync("admin", "otra-clave"));

        // A second open of the same file adds no second administrator.
        await using var again = PesajeDatabase.Open(_dir)();
        Assert.Equal(1, await again.Users.CountAsync());
    }

    [Fact]
    public async Task Duplicates_OfProductCodeUsernameAndProfileName_AreRefused()
    {
        var hasher = new Pbkdf2PasswordHasher();
        var adminProfileId = (await _create().Profiles.SingleAsync()).Id;
        // Each case uses its own context, so entities left tracked by one failed save do not reach
        // the next.
        var duplicates = new Action<PesajeDbContext>[]
        {
            db => db.Products.AddRange(Product.Create("P1", "Maíz"), Product.Create("P1", "Trigo")),
            db => db.Users.Add(User.Create("ADMIN", "Otro", "clave-1", adminProfileId, hasher)),
            db => db.Profiles.AddRange(Profile.CreateCustom("Balanza"), Profile.CreateCustom("Balanza")),
        };
        foreach (var add in duplicates)
        {
            await using var db = _create();
            add(db);
            await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        }
    }

    [Fact]
    public async Task CustomProfilePermissions_SurviveANewContext()
    {
        var profile = Profile.CreateCustom("Operadores", [PermissionCatalog.RegistrarPesadas]);
        profile.Grant(PermissionCatalog.EditarClientes);
        await using (var db = _create())
        {
            db.Profiles.Add(profile);
            await db.SaveChangesAsync();
        }

        await using var reread = _create();
        var stored = await new EfProfileRepository(reread).FindByNameAsync("Operadores");
        Assert.True(stored!.HasPermission(PermissionCatalog.RegistrarPesadas));
        Assert.True(stored.HasPermission(PermissionCatalog.EditarClientes));
        // The permission given at creation and the granted one are both stored, and nothing else
        // is.
        Assert.Equal(2, stored.Permissions.Count);
    }

    [Fact]
    public async Task TareRegisteredOnAnExistingVehicle_IsSaved()
    {
        // This plate is stored under the key "AB123CD".
        var vehiculo = Vehiculo.Create("AB 123 CD");
        vehiculo.RegistrarTara(9000m, Guid.NewGuid(), DateTimeOffset.Now.AddDays(-1));
        await using (var db = _create())
        {
            db.Vehiculos.Add(vehiculo);
            await db.SaveChangesAsync();
        }
        await using (var db = _create())
        {
            var loaded = await db.Vehiculos.Include(v => v.Taras).SingleAsync();
            // Taras is included so the new tare is added to the loaded collection and saved with
            // it.
            loaded.RegistrarTara(9500m, Guid.NewGuid(), DateTimeOffset.Now);
            await db.SaveChangesAsync();
        }

        await using var reread = _create();
        var stored = await reread.Vehiculos.Include(v => v.Taras).SingleAsync(v => v.PlateKey == "AB123CD");
        Assert.Equal(2, stored.Taras.Count);
        // 9500 is both the later-dated and the later-added tare.
        Assert.Equal(9500m, stored.TaraVigente!.TaraKg);
    }

    [Fact]
    public async Task Searches_ReturnOnlyMatchingRows_InDateOrder()
    {
        var day = new DateTimeOffset(2024, 5, 10, 12, 0, 0, TimeSpan.FromHours(-3));
        var user = Guid.NewGuid();
        Weighing Pesada(long ticket, int days, WeighingStatus status, string plate) => Weighing.Importada(
            ticket, day.AddDays(days), user, 30000m, 10000m, 20000m, "kg", status, new WeighingDetails(TruckPlate: plate));
        var (product, other, deposito) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await using (var db = _create())
        {
            // Tickets 1 and 2 match, since "AB 123 CD" and "ab-123-cd" share the key; 3 is
            // annulled, 4 has another plate and 5 is past day + 3.
            db.Weighings.AddRange(
                Pesada(1, 2, WeighingStatus.Registrada, "AB 123 CD"),
                Pesada(2, 0, WeighingStatus.Registrada, "ab-123-cd"),
                Pesada(3, 1, WeighingStatus.Anulada, "AB123CD"),
                Pesada(4, 1, WeighingStatus.Registrada, "XY 999 ZZ"),
                Pesada(5, 9, WeighingStatus.Registrada, "AB123CD"));
            db.StockMovements.AddRange(
                StockMovement.Ingreso(product, deposito, 5m, "kg", day),
                // An hour earlier, but a later wall-clock time in its own offset.
                StockMovement.Egreso(product, deposito, 2m, "kg", day.AddHours(-1).ToOffset(TimeSpan.FromHours(5))),
                StockMovement.Ingreso(other, deposito, 7m, "kg", day),
                StockMovement.Ingreso(product, Guid.NewGuid(), 1m, "kg", day));
            await db.SaveChangesAsync();
        }

        await using var reread = _create();
        var weighings = await new EfWeighingRepository(reread).SearchAsync(
            new WeighingFilter(day, day.AddDays(3), Status: WeighingStatus.Registrada, TruckPlateKey: "AB123CD"));
        // Ordered by date: ticket 2 is at day + 0 and ticket 1 at day + 2.
        Assert.Equal(new long[] { 2, 1 }, weighings.Select(w => w.TicketNumber!.Value));
        var movements = await new EfStockMovementRepository(reread).SearchAsync(
            new StockMovementFilter(ProductId: product, DepositoId: deposito));
        // The egreso is at 14:00 UTC and the ingreso at 15:00 UTC (12:00 -03), so ordering goes by
        // instant even though the egreso reads 19:00 +05.
        Assert.Equal(new[] { 2m, 5m }, movements.Select(m => m.Quantity));
    }

    [Fact]
    public async Task GalilFolder_ImportsOnce_AndASecondImportAddsNothing()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "galil")).FullName;
        File.WriteAllText(Path.Combine(folder, "clientes.csv"),
            "Nombre,CUIT,Calle,Numero,Piso,Departamento,Localidad,Codigo Postal,Provincia,Codigo Provincia,Pais,Tipo,Email,Telefono,Fax,Celular,Info\n" +
            "Agro SA,30-1,Mitre,120,,,Rosario,2000,Santa Fe,S,AR,,a@b.c,,,,\n" +
            "Campo SRL,30-2,,,,,,,,,,,,,,,\n");
        File.WriteAllText(Path.Combine(folder, "productos.csv"), "Nombre,Codigo,Info\nMaíz,MZ,\n");
        File.WriteAllText(Path.Combine(folder, "contenedor.csv"), "Contenedor\nMSCU1\nMSCU2\n");
        File.WriteAllText(Path.Combine(folder, "movimientos.csv"),
            "Ticket,Fecha,Hora,Bruto,Tara,Neto,Chasis,Producto,Cliente\n" +
            "101,05/03/2024,10:15,30000,10000,20000,AB 123 CD,MZ,Agro SA\n" +
            "102,06/03/2024,,25000,0,0,AC 555 XX,,\n" +
            "x,06/03/2024,,1,1,0,,,\n");
        var userId = (await _create().Users.SingleAsync()).Id;

        await using (var db = _create())
        {
            var first = await new GalilImportador(db).ImportarAsync(folder, userId, new Progress<string>(), CancellationToken.None);
            // contenedor.csv gives one catalog with its two records.
            Assert.Equal((1, 2, 2, 1, 2), (first.Catalogos, first.Registros, first.Clientes, first.Productos, first.Pesadas));
            Assert.Single(first.FilasInvalidas);
            Assert.Empty(first.ArchivosNoReconocidos);
        }
        // A fresh context ensures the second import sees only what the first one saved.
        await using (var db = _create())
        {
            var second = await new GalilImportador(db).ImportarAsync(folder, userId, new Progress<string>(), CancellationToken.None);
            Assert.Equal((0, 0, 0, 0, 0), (second.Catalogos, second.Registros, second.Clientes, second.Productos, second.Pesadas));
            Assert.Equal(7, second.YaExistentes);
        }

        await using var reread = _create();
        Assert.Equal(2, await reread.Clients.CountAsync());
        Assert.Equal(2, await reread.CatalogRecords.CountAsync());
        var product = await reread.Products.SingleAsync();
        // Ticket 101's product code "MZ" links it to the imported product.
        Assert.Equal(product.Id, (await reread.Weighings.SingleAsync(w => w.TicketNumber == 101)).ProductId);
        Assert.Equal(2, await reread.Weighings.CountAsync());
    }
}
