using System;
using System.Collections.Generic;
using System.Linq;

namespace Albatross.Core.Pesaje;

/// <summary>
/// Puras reglas de imputación de una pesada al libro contable de stock — sin I/O,
/// testeables sin contexto. La capa que las usa decide cuándo y sobre qué depósito.
/// </summary>
public static class StockPosting
{
    /// <summary>
    /// Infiere el sentido de una pesada a partir de sus pesos: si el vehículo entró al
    /// menos tan pesado como salió, descargó (Ingreso); si no, cargó (Egreso).
    /// </summary>
    public static StockMovementKind InferirSentido(decimal pesoEntrada, decimal pesoSalida) =>
        pesoEntrada >= pesoSalida ? StockMovementKind.Ingreso : StockMovementKind.Egreso;

    /// <summary>
    /// Mapea una pesada cerrada a su movimiento de stock. Devuelve null en los casos
    /// que NO imputan: sin producto, pendiente de salida o Net no positivo.
    /// </summary>
    public static StockMovement? DesdePesada(Weighing weighing, Guid depositoId, StockMovementKind sentido,
        Guid? ownerClientId = null, bool sentidoInferido = false)
    {
        // The sentido is checked before anything else, so an adjustment or transfer kind throws
        // even for a weighing that would not post.
        ArgumentNullException.ThrowIfNull(weighing);
        // Only the weighing kinds are valid here; adjustments and transfers come from their own
        // StockMovement factories.
        if (sentido is not (StockMovementKind.Ingreso or StockMovementKind.Egreso))
            throw new ArgumentException("Una pesada solo genera un ingreso o un egreso de stock.", nameof(sentido));
        // A weighing with no product is skipped rather than rejected, so the caller must treat
        // null as "nothing to post".
        if (weighing.ProductId is not { } productId)
            return null;
        // Una pesada abierta todavía no tiene Net fijo, así que no imputa nada todavía.
        // Se imputa tras CloseExit, usando el ExitTimestamp como OccurredAt cuando existe.
        if (weighing.Status == WeighingStatus.PendienteDeSalida || weighing.Net <= 0)
            return null;

        // A closed entry uses its exit time, because that is when Net became fixed; a one-step
        // weighing has no exit time and uses its registration time.
        var cuando = weighing.ExitTimestamp ?? weighing.Timestamp;
        return sentido == StockMovementKind.Ingreso
            ? StockMovement.Ingreso(productId, depositoId, weighing.Net, weighing.Unit, cuando,
                weighingId: weighing.Id, ownerClientId: ownerClientId, carrierId: weighing.CarrierId, sentidoInferido: sentidoInferido)
            : StockMovement.Egreso(productId, depositoId, weighing.Net, weighing.Unit, cuando,
                weighingId: weighing.Id, ownerClientId: ownerClientId, carrierId: weighing.CarrierId, sentidoInferido: sentidoInferido);
    }

    /// <summary>
    /// Contraasientos de los movimientos de una pesada anulada: mismo producto, depósito, dueño y cantidad,
    /// pero signo opuesto. El repositorio/servicio llaman este helper y guardan el resultado.
    /// </summary>
    public static IReadOnlyList<StockMovement> Compensaciones(IEnumerable<StockMovement> movimientosDeLaPesada, DateTimeOffset cuando, string? motivo = null)
    {
        // An empty input yields an empty list. Each compensation reverses one movement, so a
        // transfer group gets two opposite adjustments that still sum to zero.
        ArgumentNullException.ThrowIfNull(movimientosDeLaPesada);
        return [.. movimientosDeLaPesada.Select(m => m.Compensar(cuando, motivo))];
    }
}
