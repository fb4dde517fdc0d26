namespace Albatross.Core.Pesaje;

/// <summary>
/// Un componente de una receta con su cantidad calculada para una despachada
/// concreta: lo que se consume del deposito.
/// <see cref="DepositoPorDefectoId"/> es donde buscar stock: el del componente
/// de la receta.
/// </summary>
public sealed record ConsumoComponente(Guid ComponenteProductId, Guid? DepositoPorDefectoId, decimal Cantidad, string Unidad);
