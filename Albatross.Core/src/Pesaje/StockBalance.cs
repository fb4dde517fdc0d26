namespace Albatross.Core.Pesaje;

/// <summary>
/// Una linea del saldo: el agregado de los movimientos por la clave pedida.
/// </summary>
public sealed record StockBalanceLine(Guid ProductId, Guid? DepositoId, Guid? OwnerClientId, string Unit, decimal Quantity);

/// <summary>
/// El saldo de stock por agregada de los movimientos (el saldo es agregada
/// desde la tabla de movimientos, nunca columna mutada), COMPENSADO: las lineas
/// salen en las <b>familias de saldo</b> de <see cref="StockUnits.FamiliaSaldo"/>
/// y sus cantidades se SUMAN con signo en la unidad de la familia.
/// Es el calculo compartido de la pantalla del saldo, del
/// resumen/conteo y del reporte del comprador.
/// </summary>
public static class StockBalanceService
{
    /// <summary>
    /// Agrega los movimientos por producto, deposito (si
    /// <paramref name="byDeposito"/>) y comitente dueño (si
    /// <paramref name="byOwner"/>), COMPENSADO por familia de saldo en la unidad
    /// de la familia, y se queda con los de saldo distinto de cero.
    /// </summary>
    public static IReadOnlyList<StockBalanceLine> Compute(
        IEnumerable<StockMovement> movements,
        bool byDeposito = true,
        bool byOwner = false)
    {
        ArgumentNullException.ThrowIfNull(movements);

        // The deposit and owner key parts are set to null when not requested, which merges those
        // movements into one line. The unit part is the balance family rather than the raw unit,
        // so quantities in related units add together in one line.
        return movements
            .GroupBy(m => (m.ProductId,
                           DepositoId: byDeposito ? (Guid?)m.DepositoId : null,
                           OwnerClientId: byOwner ? m.OwnerClientId : null,
                           Unit: StockUnits.FamiliaSaldo(m.Unit)))
            .Select(g => new StockBalanceLine(g.Key.ProductId, g.Key.DepositoId, g.Key.OwnerClientId, g.Key.Unit, g.Sum(StockUnits.CantidadConSignoEnSaldo)))
            .Where(line => line.Quantity != 0)
            .ToList();
    }

    /// <summary>
    /// El contraste de los libros por producto + deposito + comitente: la misma
    /// agregacion de <see cref="Compute"/> pero SIN compensar - por clave y
    /// familia, los movimientos de cantidad positiva sumados (la MATERIA que
    /// entro) y los negativos (la que salio) quedan VISIBLES. Una entrada de
    /// 1000 kg y una merma de 200 no se compensan en 800: entraron 1000,
    /// salieron 200. Se queda con las lineas que tuvieron algun movimiento.
    /// </summary>
    public static IReadOnlyList<StockCrossCheckLine> ComputeCrossCheck(
        IEnumerable<StockMovement> movements,
        bool byDeposito = true,
        bool byOwner = false)
    {
        ArgumentNullException.ThrowIfNull(movements);

        // This uses the same grouping key as Compute, so each cross-check line lines up with a
        // balance line for the same key and family.
        return movements
            .GroupBy(m => (m.ProductId,
                           DepositoId: byDeposito ? (Guid?)m.DepositoId : null,
                           OwnerClientId: byOwner ? m.OwnerClientId : null,
                           Unit: StockUnits.FamiliaSaldo(m.Unit)))
            .Select(g =>
            {
                // Las cantidades se llevan a KG cuando hay conversion; las no
                // convertibles se suman tal cual.
                decimal AKgOTalCual(decimal c, string u) => StockUnits.AKg(c, u) ?? c;
                // The sign of each movement comes from SignedQuantity, while the amount summed is
                // Quantity. Outflows therefore stay positive, and Saldo equals Ingresos minus
                // Egresos.
                var ingresos = g.Where(m => m.SignedQuantity > 0).Sum(m => AKgOTalCual(m.Quantity, m.Unit));
                // Movements with a signed quantity of zero count toward neither inflows nor
                // outflows.
                var egresos = g.Where(m => m.SignedQuantity < 0).Sum(m => AKgOTalCual(m.Quantity, m.Unit));
                // Amounts are converted to kilograms where a conversion exists, yet the line still
                // reports the family unit.
                return new StockCrossCheckLine(g.Key.ProductId, g.Key.DepositoId, g.Key.OwnerClientId, g.Key.Unit, ingresos, egresos, ingresos - egresos);
            })
            .Where(line => line.Ingresos != 0 || line.Egresos != 0)
            .ToList();
    }
}

/// <summary>
/// Una linea del contraste de los libros: las entradas (<see cref="Ingresos"/>)
/// y salidas (<see cref="Egresos"/>) de la MATERIA por producto + deposito +
/// comitente + unidad, y su <see cref="Saldo"/> = Ingresos - Egresos.
/// </summary>
public sealed record StockCrossCheckLine(Guid ProductId, Guid? DepositoId, Guid? OwnerClientId, string Unit, decimal Ingresos, decimal Egresos, decimal Saldo);
