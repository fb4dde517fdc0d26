/*
 * Writes stock cross-check rows as comma-separated text: a separator hint line, a header line,
 * then one line per row with every field escaped. The field order in Export must match Headers.
 */
using System.Text;

namespace Albatross.Core.Reports;

/// <summary>Exports the stock cross-check report using the same columns as the report view.</summary>
public static class StockExistenciasCsvExporter
{
    private static readonly string[] Headers = ["Producto", "Depósito", "Dueño", "Ingresos", "Egresos", "Saldo", "Unidad"];

    public static string Export(IEnumerable<StockCrossCheckReportRow> rows)
    {
        var sb = new StringBuilder();
        // Spreadsheet hint that names the comma as the separator, placed before the headers.
        sb.AppendLine("sep=,");
        sb.AppendLine(string.Join(',', Headers.Select(EscapeField)));

        foreach (var row in rows)
        {
            var fields = new[] { row.Producto, row.Deposito, row.Dueno, row.Ingresos, row.Egresos, row.Saldo, row.Unidad };
            sb.AppendLine(string.Join(',', fields.Select(EscapeField)));
        }

        return sb.ToString();
    }

    private static string EscapeField(string value)
    {
        // Quotes any field holding a comma, quote or line break and doubles its inner quotes, so
        // a"b becomes "a""b". Values must be non-null.
        if (value.AsSpan().IndexOfAny(',', '"', '\n') >= 0 || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
