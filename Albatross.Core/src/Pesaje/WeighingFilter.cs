namespace Albatross.Core.Pesaje;

/// <summary>
/// Filtros opcionales para buscar pesadas — todo null = sin acotar. <see cref="TruckPlateKey"/> se
/// compara con <see cref="Weighing.TruckPlateKey"/> (ver <see cref="Weighing.NormalizePlateKey"/>).
/// </summary>
public sealed record WeighingFilter(DateTimeOffset? From = null, DateTimeOffset? To = null, Guid? ProductId = null,
    Guid? UserId = null, WeighingStatus? Status = null, long? TicketNumber = null, string? TruckPlateKey = null);
