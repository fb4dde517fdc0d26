using System.Text;
using Albatross.Core.Migracion.Galil;
using Albatross.Core.Pesaje;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Data;
using Albatross.Data.Migracion;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Albatross.Tests.Migracion;

/// <summary>Reading Galil's CSV exports and turning its rows into weighings and masters.</summary>
public class GalilTests {
    /// <summary>
    /// Prepends the UTF-8 byte-order mark, so every read also checks that the mark does not end up
    /// in the first header name.
    /// </summary>
    private static GalilCsvTabla Read(string text)
        => GalilCsvReader.Leer(new MemoryStream([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)]));

    [Fact]
    public void Csv_QuotedFieldsKeepCommasQuotesAndLineBreaks_TypeRowAndEmptyRowsAreSkipped() {
        var t = Read("Nombre,Codigo  Postal,Info\r\nletras_numeros,entero,letras_numeros\r\n\"Pérez, \"\"JP\"\"\",2000,\"línea 1\nlínea 2\"\r\n,,\r\n  ,  ,\r\nGómez,3000\r\n");
        Assert.Equal(["Nombre", "Codigo  Postal", "Info"], t.Encabezados);
        Assert.Equal(2, t.Filas.Count);
        Assert.Equal(("Pérez, \"JP\"", "2000", "línea 1\nlínea 2", 3), (t.Filas[0]["nombre"], t.Filas[0]["CODIGO POSTAL"], t.Filas[0]["Info"], t.Filas[0].NumeroLinea));
        // A short row reads its missing columns as null, like a blank one.
        Assert.Null(t.Filas[1]["Info"]);
    }

    [Fact]
    public void WeighingRow_MapsToAnImportedWeighing() {
        var fila = new GalilPesadaFila(2, Ticket: " 1234 ", Fecha: "05/03/2024", Hora: "7:05", Balanza: "Balanza 1", Bruto: "30.000,5", Tara: "12000", Neto: "18000.5",
            Chasis: "ab 123 cd", Acoplado: "XY999", Chofer: "20123456", Transporte: "Trans SA", Cliente: "Acopio SA", Observaciones: "seco", Contenedor: "C-1");
        var userId = Guid.NewGuid();
        // The Chofer column becomes the driver document; the name comes only from the driverName
        // argument.
        var w = GalilPesadaMapeo.Mapear(fila, userId, driverName: "Juan").Pesada!;

        // The ticket's padding is ignored, and the date reads as day/month/year, so 05/03 is 5
        // March.
        Assert.Equal((1234L, new DateTime(2024, 3, 5, 7, 5, 0), WeighingStatus.Registrada), (w.TicketNumber!.Value, w.Timestamp.DateTime, w.Status));
        Assert.Equal((30000.5m, 12000m, 18000.5m, userId), (w.Gross, w.Tare, w.Net, w.UserId));
        // The plate is kept as written; its key is upper-cased with the spaces dropped.
        Assert.Equal(("ab 123 cd", "AB123CD", "XY999", "Juan", "20123456"), (w.TruckPlate, w.TruckPlateKey, w.TrailerPlate, w.DriverName, w.DriverDocument));
        // Contenedor has no field of its own and is appended to Observations after " · Contenedor:
        // ".
        Assert.Equal(("Acopio SA", "Trans SA", "Balanza 1", "seco · Contenedor: C-1"), (w.ClientName, w.CarrierName, w.EntryScale, w.Observations));
        Assert.Equal(w.Timestamp, w.EntryTime);
        // A decimal comma and a dot between thousands, as Argentine data writes them.
        var ar = GalilPesadaMapeo.Mapear(fila with { Bruto = "30.000", Tara = "12.000", Neto = "18000,5" }, userId).Pesada!;
        Assert.Equal((30000m, 12000m, 18000.5m), (ar.Gross, ar.Tare, ar.Net));
    }

    [Fact]
    public void RowWithOnlyAGrossWeight_IsPendingExit_AndTheExitClosesIt() {
        // An ISO date is accepted too. With only a gross weight, that weight becomes the entry
        // weight.
        var w = GalilPesadaMapeo.Mapear(new GalilPesadaFila(2, Ticket: "1", Fecha: "2024-03-05", Bruto: "25000"), Guid.NewGuid()).Pesada!;
        Assert.Equal((WeighingStatus.PendienteDeSalida, 25000m), (w.Status, w.EntryWeight));
        w.CloseExit(9000m);
        // The exit weight becomes the tare: 25000 − 9000 = 16000.
        Assert.Equal(16000m, w.Net);
    }

    [Theory]
    [InlineData("x1", "05/03/2024", "1", "Ticket")]
    [InlineData("1", "2024/13/05", "1", "Fecha")]
    [InlineData("1", "05/03/2024", "mucho", "Peso")]
    public void InvalidRow_GivesTheReasonAndNoWeighing(string ticket, string fecha, string bruto, string reason) {
        var r = GalilPesadaMapeo.Mapear(new GalilPesadaFila(2, Ticket: ticket, Fecha: fecha, Bruto: bruto), Guid.NewGuid());
        Assert.Null(r.Pesada);
        // The error starts with the name of the field that failed, e.g. month 13 fails Fecha.
        Assert.StartsWith(reason, r.Error);
    }

    [Fact]
    public void Folder_CatalogFileBecomesACatalogWithColumnsAndRecords_ClientFileBecomesClients() {
        var dir = Directory.CreateTempSubdirectory("galil").FullName;
        try {
            File.WriteAllText(Path.Combine(dir, "choferes.csv"),
                "DNI,Nombre,Apellido,Seguro,Poliza,Vencimiento Poliza,Vencimiento Recibo,Vencimiento Carnet,Sancionado,Info\n20123456,Juan,Pérez,,,01/01/2027,,,no,\n,Sin,Dni,,,,,,,\n");
            File.WriteAllText(Path.Combine(dir, "clientes.csv"), "Nombre,Email\nAcopio SA,a@b.c\n");
            File.WriteAllText(Path.Combine(dir, "otra.csv"), "a,b\n1,2\n");

            var leidos = GalilMaestros.LeerCarpeta(dir);

            var chofer = Assert.Single(leidos.Catalogos);
            Assert.Equal(("Chofer", "chofer", "DNI", true), (chofer.Catalogo.Name, chofer.Catalogo.Key, chofer.Catalogo.CodeLabel, chofer.Catalogo.AppliesToWeighing));
            // DNI is the code column, so it is not a custom column; the other headers become slug
            // keys.
            Assert.Equal(["nombre", "apellido", "seguro", "poliza", "vencimiento_poliza", "vencimiento_recibo", "vencimiento_carnet", "sancionado", "info"], chofer.Columnas.Select(c => c.Key));
            // Column 4, vencimiento_poliza, is typed as a date.
            Assert.Equal(CustomFieldType.Fecha, chofer.Columnas[4].Type);
            var record = Assert.Single(chofer.Registros);
            Assert.Equal(("20123456", chofer.Catalogo.Id), (record.Code, record.CatalogId));
            Assert.Equal(new Dictionary<string, string> { ["nombre"] = "Juan", ["apellido"] = "Pérez", ["vencimiento_poliza"] = "01/01/2027", ["sancionado"] = "no" }, CustomValues.Parse(record.CustomData));
            Assert.Equal(3, Assert.Single(leidos.FilasInvalidas).Linea);

            var cliente = Assert.Single(leidos.Clientes);
            Assert.Equal(("Acopio SA", "a@b.c"), (cliente.Name, CustomValues.Parse(cliente.CustomData)["email"]));
            Assert.Equal(["otra.csv"], leidos.ArchivosNoReconocidos);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Import_WeighingCarriesTheNameOfTheDriverWhoseDniIsInChoferes() {
        var dir = Directory.CreateTempSubdirectory("galil").FullName;
        try {
            File.WriteAllText(Path.Combine(dir, "choferes.csv"), "DNI,Nombre,Apellido\n20123456,Juan,Pérez\n");
            File.WriteAllText(Path.Combine(dir, "Galilea Movimientos.csv"), "Ticket,Fecha,Bruto,Chofer\n1,05/03/2024,25000,20123456\n2,05/03/2024,25000,99\n");
            // Open returns a factory; calling it gives the context. The new database holds exactly
            // one user.
            await using var db = PesajeDatabase.Open(Path.Combine(dir, "db"))();

            await new GalilImportador(db).ImportarAsync(dir, (await db.Users.SingleAsync()).Id, new Progress<string>(), CancellationToken.None);

            // DNI 99 is not in choferes.csv, so that weighing has no name. A known driver gets
            // Nombre and Apellido joined by a space.
            Assert.Equal(["Juan Pérez", null], await db.Weighings.OrderBy(w => w.TicketNumber).Select(w => w.DriverName).ToListAsync());
        }
        finally {
            // Pooled connections keep the database file open; clearing them lets the folder be
            // deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
