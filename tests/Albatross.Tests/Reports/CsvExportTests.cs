using Albatross.Comm.Models;
using Albatross.Core.Pesaje;
using Albatross.Core.Reports;

namespace Albatross.Tests.Reports;

/// <summary>The three CSV exports: a "sep=," line, the header, then one quoted-where-needed row per item.</summary>
public class CsvExportTests {
    /// <summary>
    /// Splitting on Environment.NewLine cuts a quoted multi-line field apart on systems where that
    /// is "\n", so multi-line fields are checked on the raw text instead.
    /// </summary>
    private static string[] Lines(string csv) => csv.Split(Environment.NewLine);

    [Fact]
    public void WeighingReport_WritesOneRowPerWeighing_InTheHeaderOrder() {
        var w = Weighing.Register(new WeightReading(30000m, 12000.5m, 17999.5m, "kg", StabilityState.Stable, DateTimeOffset.Now), Guid.NewGuid(),
            details: new WeighingDetails(TruckPlate: "AB123CD", ClientName: "Pérez, Juan \"JP\""));
        w.AssignTicketNumber(15);
        w.Annul("pesó mal");
        var lines = Lines(WeighingCsvExporter.Export([WeighingReportRow.From(w, Product.Create("SOJ", "Soja"), null, catalogs: "Destino: Puerto")]));
        Assert.Equal("sep=,", lines[0]);
        Assert.StartsWith("N° Ticket,Fecha,Hora,Usuario,Código Producto,Producto,Patente,Cliente", lines[1]);
        // Client name holds a comma and quotes, so it is wrapped in quotes with inner quotes
        // doubled. Date and time are matched loosely because the reading is stamped with
        // DateTimeOffset.Now.
        Assert.Matches(@"^15,\d\d/\d\d/\d{4},\d\d:\d\d:\d\d,,SOJ,Soja,AB123CD,""Pérez, Juan """"JP"""""",,30000,12000.5,17999.5,,,kg,Anulada,pesó mal,,,,Destino: Puerto$", lines[2]);
    }

    [Fact]
    public void Kardex_WritesSignedQuantities_AndQuotesMultilineReasons() {
        var m = StockMovement.Ajuste(Guid.NewGuid(), Guid.NewGuid(), -250.5m, "kg", DateTimeOffset.Now, "merma\nhumedad");
        var csv = StockKardexCsvExporter.Export([StockMovementReportRow.From(m, "Soja", "Silo 1", "", "")]);
        Assert.Equal("Fecha,Hora,Tipo,Producto,Depósito,Dueño,Cantidad,Unidad,Ticket pesada,Motivo", Lines(csv)[1]);
        // Checked on the raw text because the quoted reason keeps its line break inside the field.
        Assert.EndsWith(",Soja,Silo 1,,-250.5,kg,,\"merma\nhumedad\"" + Environment.NewLine, csv);
    }

    [Fact]
    public void CrossCheck_WritesInflowsOutflowsAndBalance() {
        var line = new StockCrossCheckLine(Guid.NewGuid(), null, null, "kg", 1000m, 200.25m, 799.75m);
        // The last element is empty because the export ends with a newline. "Soja, 1ra" is quoted
        // for its comma.
        Assert.Equal(["sep=,", "Producto,Depósito,Dueño,Ingresos,Egresos,Saldo,Unidad", "\"Soja, 1ra\",,,1000,200.25,799.75,kg", ""],
            Lines(StockExistenciasCsvExporter.Export([StockCrossCheckReportRow.From(line, "Soja, 1ra", "", "")])));
    }
}
