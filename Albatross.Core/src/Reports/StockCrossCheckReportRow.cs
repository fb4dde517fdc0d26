/*
 * Builds an all-string report row from a stock cross-check line, taking the product, deposit and
 * owner names from the caller.
 */
using Albatross.Core.Pesaje;

namespace Albatross.Core.Reports;

public sealed record StockCrossCheckReportRow(
    string Producto,
    string Deposito,
    string Dueno,
    string Ingresos,
    string Egresos,
    string Saldo,
    string Unidad)
{
    public static StockCrossCheckReportRow From(StockCrossCheckLine line, string producto, string deposito, string dueno)
    {
        // The format 0.### keeps up to three decimals, drops trailing zeros and uses a dot, so
        // 12.500 gives 12.5.
        return new StockCrossCheckReportRow(
            producto,
            deposito,
            dueno,
            line.Ingresos.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            line.Egresos.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            line.Saldo.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            line.Unit);
    }
}
