/*
 * Turns weighing report rows into comma-separated text matching the report view. It writes a
 * separator hint, one escaped header line and then one escaped line per row. Each row is already
 * all strings, so this class only orders, escapes and joins the fields.
 */
using System.Text;

namespace Albatross.Core.Reports;

/// <summary>Exports the weighing report using the same columns as the report view.</summary>
public static class WeighingCsvExporter
{
    /// <summary>
    /// Twenty-one columns in export order. Adding, removing or moving one here shifts every later
    /// column unless the per-row array changes the same way.
    /// </summary>
    private static readonly string[] Headers =
    [
        "N° Ticket", "Fecha", "Hora", "Usuario", "Código Producto", "Producto", "Patente", "Cliente", "Transportista",
        "Bruto", "Tara", "Neto", "Peso entrada", "Peso salida", "Unidad", "Estado", "Motivo Anulación",
        "Campos producto", "Campos cliente", "Campos transportista", "Tablas"
    ];

    public static string Export(IEnumerable<WeighingReportRow> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("sep=,");
        sb.AppendLine(string.Join(',', Headers.Select(EscapeField)));

        foreach (var row in rows)
        {
            // Mirrors Headers one to one. For example, Gross, Tare and Net sit at positions ten to
            // twelve, under Bruto, Tara and Neto.
            var fields = new[]
            {
                row.TicketNumber,
                row.Date,
                row.Time,
                row.Username,
                row.ProductCode,
                row.ProductDescription,
                row.TruckPlate,
                row.ClientName,
                row.CarrierName,
                row.Gross,
                row.Tare,
                row.Net,
                row.EntryWeight,
                row.ExitWeight,
                row.Unit,
                row.Status,
                row.AnnulmentReason,
                row.ProductCustomFields,
                row.ClientCustomFields,
                row.CarrierCustomFields,
                row.Catalogs
            };
            sb.AppendLine(string.Join(',', fields.Select(EscapeField)));
        }

        return sb.ToString();
    }

    private static string EscapeField(string value)
    {
        // Same rule as the other exporters: a value such as Soja, grano contains a comma and is
        // written as "Soja, grano", so it stays in one column.
        if (value.AsSpan().IndexOfAny(',', '"', '\n') >= 0 || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
