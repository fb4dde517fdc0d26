/*
 * Writes kardex movement rows as comma-separated text in the same layout as the other exporters: a
 * separator hint, escaped headers, then one escaped line per movement. Rows are read once, in the
 * order given.
 */
using System.Text;

namespace Albatross.Core.Reports;

/// <summary>Exports the kardex movement report using the same columns as the report view.</summary>
public static class StockKardexCsvExporter
{
    /// <summary>
    /// Ten columns. The array built for each row lists its fields in this same order, so a column
    /// added here needs a matching field there.
    /// </summary>
    private static readonly string[] Headers =
        ["Fecha", "Hora", "Tipo", "Producto", "Depósito", "Dueño", "Cantidad", "Unidad", "Ticket pesada", "Motivo"];

    public static string Export(IEnumerable<StockMovementReportRow> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("sep=,");
        sb.AppendLine(string.Join(',', Headers.Select(EscapeField)));

        foreach (var row in rows)
        {
            var fields = new[]
            {
                row.Date,
                row.Time,
                row.Tipo,
                row.Producto,
                row.Deposito,
                row.Dueno,
                row.Cantidad,
                row.Unidad,
                row.Ticket,
                row.Motivo,
            };
            // AppendLine ends each record with the platform newline, so line endings in the output
            // depend on the operating system.
            sb.AppendLine(string.Join(',', fields.Select(EscapeField)));
        }

        return sb.ToString();
    }

    private static string EscapeField(string value)
    {
        if (value.AsSpan().IndexOfAny(',', '"', '\n') >= 0 || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
