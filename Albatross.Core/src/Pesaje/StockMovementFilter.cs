using System;

namespace Albatross.Core.Pesaje;

/// <summary>
/// Filtros opcionales para listar movimientos del ledger de stock — todo null = sin acotar.
/// </summary>
public sealed record StockMovementFilter(DateTimeOffset? From = null, DateTimeOffset? To = null, Guid? ProductId = null,
    Guid? DepositoId = null, Guid? OwnerClientId = null);
