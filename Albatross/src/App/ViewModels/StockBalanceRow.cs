using Albatross.Core.Pesaje;

namespace Albatross.App.ViewModels;

/// <summary>Fila aplanada de un saldo actual para la tabla del listado de stock.</summary>
public sealed record StockBalanceRow(
    string   ProductoLabel,
    string   DepositoName,
    string   OwnerName,
    decimal  Quantity,
    string   Unit)
{
    /// <summary>Cantidad con su unidad, formateada con separador de miles (p. ej. «24.004 Kg»).</summary>
    public string CantidadDisplay => StockUnits.FormatearSaldo(Quantity, Unit);
}
