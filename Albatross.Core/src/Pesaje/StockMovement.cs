using System;

namespace Albatross.Core.Pesaje;

/// <summary>
/// Tipo de movimiento del libro contable de stock. La cantidad se guarda
/// SIEMPRE en positivo — el signo (entra/sale) lo deriva
/// <see cref="StockMovementKindExtensions.Signo"/>.
/// </summary>
public enum StockMovementKind
{
    /// <summary>Entra mercadería: una pesada que suma un ingreso.</summary>
    Ingreso,
    /// <summary>Sale mercadería: una pesada que resta un egreso.</summary>
    Egreso,
    /// <summary>Ajuste manual que incrementa el stock.</summary>
    AjustePositivo,
    /// <summary>Ajuste manual que reduce el stock.</summary>
    AjusteNegativo,
    /// <summary>Pata de ingreso de una transferencia entre depósitos.</summary>
    TransferenciaIngreso,
    /// <summary>Pata de egreso de una transferencia entre depósitos.</summary>
    TransferenciaEgreso
}

/// <summary>
/// Movimiento del libro contable de stock. Inmutable una vez creado — se corrige con
/// contraasientos (<see cref="Compensar"/>). La cantidad se guarda en positivo; el signo lo
/// deriva <see cref="Kind"/> (entra o sale del depósito).
/// </summary>
public sealed class StockMovement
{
    /// <summary>
    /// Id is a fresh Guid per movement, including compensations, so a reversal never replaces the
    /// row it offsets.
    /// </summary>
    public Guid Id { get; private set; }
    /// <summary>Pesada que originó el movimiento; null = manual (ajuste o transferencia).</summary>
    public Guid? WeighingId { get; private set; }
    /// <summary>
    /// ProductId and DepositoId are never Guid.Empty, as Create rejects it.
    /// </summary>
    public Guid ProductId { get; private set; }
    public Guid DepositoId { get; private set; }
    /// <summary>Dueño del stock al momento del movimiento (snapshot). Null = del predio.</summary>
    public Guid? OwnerClientId { get; private set; }
    /// <summary>Transportista al momento del movimiento (snapshot). Null = sin transportista.</summary>
    public Guid? CarrierId { get; private set; }
    /// <summary>
    /// Kind alone decides the sign through Signo; adding a kind without a case there makes
    /// SignedQuantity throw.
    /// </summary>
    public StockMovementKind Kind { get; private set; }
    /// <summary>Cantidad en positivo.</summary>
    public decimal Quantity { get; private set; }
    /// <summary>Unidad del movimiento, sin espacios alrededor.</summary>
    public string Unit { get; private set; } = string.Empty;
    /// <summary>
    /// For weighings this is the exit timestamp when one exists; for manual movements the caller
    /// supplies it.
    /// </summary>
    public DateTimeOffset OccurredAt { get; private set; }
    /// <summary>true si el sentido (ingreso/egreso) se infirió en vez de ser decisión del usuario.</summary>
    public bool SentidoInferido { get; private set; }
    /// <summary>Agrupa los dos movimientos de una transferencia entre depósitos; null si es un movimiento simple.</summary>
    public Guid? GroupId { get; private set; }
    /// <summary>
    /// Note is null when it is blank, otherwise trimmed. For an Ajuste it holds the required
    /// reason.
    /// </summary>
    public string? Note { get; private set; }

    /// <summary>Cantidad con signo: positiva si el depósito gana, negativa si pierde. Es lo que se suma para armar el saldo.</summary>
    public decimal SignedQuantity => Quantity * Kind.Signo();

    /// <summary>
    /// The private constructor forces creation through the validated factories.
    /// </summary>
    private StockMovement() { }

    /// <summary>
    /// Ingreso and Egreso are used by weighing posting. WeighingId, carrier and sentidoInferido are
    /// meaningful only for those.
    /// </summary>
    public static StockMovement Ingreso(Guid productId, Guid depositoId, decimal quantity, string unit, DateTimeOffset occurredAt,
        Guid? weighingId = null, Guid? ownerClientId = null, Guid? carrierId = null, bool sentidoInferido = false, string? note = null,
        Guid? groupId = null) =>
        Create(StockMovementKind.Ingreso, productId, depositoId, quantity, unit, occurredAt,
            weighingId, ownerClientId, carrierId, sentidoInferido, groupId, note);

    /// <summary>
    /// This is the same as Ingreso but with a negative sign on the balance.
    /// </summary>
    public static StockMovement Egreso(Guid productId, Guid depositoId, decimal quantity, string unit, DateTimeOffset occurredAt,
        Guid? weighingId = null, Guid? ownerClientId = null, Guid? carrierId = null, bool sentidoInferido = false, string? note = null,
        Guid? groupId = null) =>
        Create(StockMovementKind.Egreso, productId, depositoId, quantity, unit, occurredAt,
            weighingId, ownerClientId, carrierId, sentidoInferido, groupId, note);

    /// <summary>
    /// Ajuste manual: el sentido se infiere del signo de <paramref name="delta"/>.
    /// El motivo es OBLIGATORIO y queda como nota del movimiento.
    /// </summary>
    public static StockMovement Ajuste(Guid productId, Guid depositoId, decimal delta, string unit, DateTimeOffset occurredAt,
        string reason, Guid? ownerClientId = null)
    {
        // Zero is rejected because it would map to no sign; Create also refuses a zero quantity,
        // so this check only gives a clearer message.
        if (delta == 0)
            throw new ArgumentException("Un ajuste de stock no puede ser de cantidad cero.", nameof(delta));
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Un ajuste manual de stock necesita un motivo.", nameof(reason));

        // The sign of delta picks the kind and Math.Abs keeps Quantity positive. For example,
        // delta −250 gives an AjusteNegativo of 250, whose SignedQuantity is −250.
        return Create(delta > 0 ? StockMovementKind.AjustePositivo : StockMovementKind.AjusteNegativo,
            productId, depositoId, Math.Abs(delta), unit, occurredAt, null, ownerClientId, null, false, null, reason);
    }

    /// <summary>
    /// Transferencia entre depósitos: DOS movimientos, uno por pata,
    /// atados por el mismo GroupId. Conserva el dueño en ambas patas.
    /// </summary>
    public static (StockMovement Egreso, StockMovement Ingreso) Transferir(Guid productId, Guid origenDepositoId, Guid destinoDepositoId,
        decimal quantity, string unit, DateTimeOffset occurredAt, Guid? ownerClientId = null, string? note = null)
    {
        // Equal origin and destination would post two legs that cancel on the same deposit,
        // leaving a pair with no effect on any balance.
        if (origenDepositoId == destinoDepositoId)
            throw new ArgumentException("Una transferencia necesita un depósito de origen y uno de destino distintos.", nameof(destinoDepositoId));

        // One GroupId is shared by both legs, so either leg can find its pair and compensating
        // each keeps the group.
        var group = Guid.NewGuid();
        // The egreso leg is created first, so it fails first on a bad quantity or unit. Since
        // neither leg is returned on failure, a half transfer is never produced.
        var egreso = Create(StockMovementKind.TransferenciaEgreso, productId, origenDepositoId, quantity, unit,
            occurredAt, null, ownerClientId, null, false, group, note);
        var ingreso = Create(StockMovementKind.TransferenciaIngreso, productId, destinoDepositoId, quantity, unit,
            occurredAt, null, ownerClientId, null, false, group, note);
        return (egreso, ingreso);
    }

    /// <summary>
    /// Every factory and Compensar goes through here, so these checks hold for every movement. The
    /// unit is trimmed but not normalized; normalization happens when balances are grouped.
    /// </summary>
    private static StockMovement Create(StockMovementKind kind, Guid productId, Guid depositoId, decimal quantity, string unit,
        DateTimeOffset occurredAt, Guid? weighingId, Guid? ownerClientId, Guid? carrierId, bool sentidoInferido, Guid? groupId, string? note)
    {
        if (productId == Guid.Empty) throw new ArgumentException("Un movimiento de stock necesita un producto.", nameof(productId));
        if (depositoId == Guid.Empty) throw new ArgumentException("Un movimiento de stock necesita un depósito.", nameof(depositoId));
        // Quantity is always positive, because direction lives in Kind. A negative value here
        // would flip the sign twice in SignedQuantity.
        if (quantity <= 0) throw new ArgumentException("La cantidad de un movimiento de stock tiene que ser positiva.", nameof(quantity));
        if (string.IsNullOrWhiteSpace(unit)) throw new ArgumentException("Un movimiento de stock necesita una unidad.", nameof(unit));

        return new StockMovement
        {
            Id = Guid.NewGuid(), Kind = kind, ProductId = productId, DepositoId = depositoId,
            Quantity = quantity, Unit = unit.Trim(), OccurredAt = occurredAt,
            WeighingId = weighingId, OwnerClientId = ownerClientId, CarrierId = carrierId,
            SentidoInferido = sentidoInferido, GroupId = groupId, Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };
    }

    /// <summary>
    /// Contraasiento de este movimiento: mismo producto, depósito, dueño, transportista, pesada, grupo y cantidad,
    /// pero sentido INVERSO, como ajuste. Sin nota, queda "Compensación por anulación".
    /// </summary>
    public StockMovement Compensar(DateTimeOffset occurredAt, string? note = null) =>
        Create(SignedQuantity > 0 ? StockMovementKind.AjusteNegativo : StockMovementKind.AjustePositivo,
            ProductId, DepositoId, Quantity, Unit, occurredAt, WeighingId, OwnerClientId, CarrierId, false, GroupId,
            note ?? "Compensación por anulación");
}

/// <summary>
/// Extensiones puras de <see cref="StockMovementKind"/> — testeables sin contexto.
/// </summary>
public static class StockMovementKindExtensions
{
    /// <summary>
    /// Signo del movimiento sobre el saldo: +1 entra, −1 sale. Un Kind desconocido
    /// lanza <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public static int Signo(this StockMovementKind kind) => kind switch
    {
        StockMovementKind.Ingreso => 1,
        StockMovementKind.AjustePositivo => 1,
        StockMovementKind.TransferenciaIngreso => 1,
        StockMovementKind.Egreso => -1,
        StockMovementKind.AjusteNegativo => -1,
        StockMovementKind.TransferenciaEgreso => -1,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Tipo de movimiento de stock desconocido.")
    };

    /// <summary>
    /// Etiqueta humana del movimiento para grillas y tickets. Un Kind desconocido
    /// muestra su nombre.
    /// </summary>
    public static string Etiqueta(this StockMovementKind kind) => kind switch
    {
        StockMovementKind.Ingreso => "Ingreso",
        StockMovementKind.Egreso => "Egreso",
        StockMovementKind.AjustePositivo => "Ajuste +",
        StockMovementKind.AjusteNegativo => "Ajuste −",
        StockMovementKind.TransferenciaIngreso => "Transferencia (entra)",
        StockMovementKind.TransferenciaEgreso => "Transferencia (sale)",
        _ => kind.ToString()
    };
}
