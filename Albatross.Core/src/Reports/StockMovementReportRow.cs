/*
 * Builds an all-string kardex row from a stock movement, with names and ticket text given by the
 * caller and the time, quantity and note formatted for display.
 */
using Albatross.Core.Pesaje;

namespace Albatross.Core.Reports;

public sealed record StockMovementReportRow(
    string Date,
    string Time,
    string Tipo,
    string Producto,
    string Deposito,
    string Dueno,
    string Cantidad,
    string Unidad,
    string Ticket,
    string Motivo)
{
    public static StockMovementReportRow From(StockMovement movement, string producto, string deposito, string dueno, string ticket)
    {
        // OccurredAt is shifted to the machine's local zone, then split into dd/MM/yyyy and
        // 24-hour HH:mm:ss. SignedQuantity keeps its sign, so -250.5 prints as -250.5. A null Note
        // becomes empty so the CSV escaper always gets a string.
        return new StockMovementReportRow(
            movement.OccurredAt.ToLocalTime().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            movement.OccurredAt.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            movement.Kind.Etiqueta(),
            producto,
            deposito,
            dueno,
            movement.SignedQuantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            movement.Unit,
            ticket,
            movement.Note ?? "");
    }
}
