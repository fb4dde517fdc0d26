namespace Albatross.Core.Pesaje;

/// <summary>
/// La <b>receta de consumo</b>: el consumo esperado de componentes
/// que se carga UNA vez y el sistema aplica en cada pesaje.
/// <list type="bullet">
/// <item><b>Receta por cantidades</b>: el valor de cada componente ES la
/// cantidad por unidad despachada, en su unidad; la <b>merma</b> del modo es un
/// porcentaje que se le suma.</item>
/// <item><b>Receta por porcentajes</b>: los valores son porcentajes de la
/// mezcla; la suma NO se exige a 100.</item>
/// </list>
/// Solo los componentes <b>inventariados</b> descuentan stock: el no
/// inventariado es costo sin stock.
/// </summary>
public static class RecetaConsumo
{
    /// <summary>
    /// Calcula el consumo de los componentes por una cantidad despachada.
    /// Las cantidades salen en la unidad del componente (o en la de la mezcla,
    /// por porcentajes): los no inventariados quedan excluidos del consumo de stock.
    /// </summary>
    /// <exception cref="ArgumentException">La cantidad no es positiva.</exception>
    public static IReadOnlyList<ConsumoComponente> Calcular(Receta receta, decimal cantidadDespachada, string? unidadMezcla = null)
    {
        ArgumentNullException.ThrowIfNull(receta);
        if (cantidadDespachada <= 0) throw new ArgumentException("La cantidad despachada tiene que ser positiva.", nameof(cantidadDespachada));

        // Loss applies only in Cantidades mode; a null MermaPorcentaje counts as zero loss.
        // Example: 5% loss gives a factor of 1.05, so a value of 2 per unit over 10 units
        // dispatched yields 21.
        var factorMerma = receta.Modo == RecetaModo.Cantidades
            ? 1m + (receta.MermaPorcentaje ?? 0m) / 100m
            : 1m;
        var consumos = new List<ConsumoComponente>();
        foreach (var item in receta.Items)
        {
            // Non-inventoried items and inventoried items without a product id are skipped, so the
            // result may be shorter than Items or empty.
            if (!item.EsInventariado || item.ComponenteProductId is not { } productId) continue;
            // In Mezcla mode the value is a share of the dispatched mix with no loss applied:
            // 30 over 200 dispatched gives 60.
            var cantidad = receta.Modo == RecetaModo.Mezcla
                ? item.Valor / 100m * cantidadDespachada
                : item.Valor * cantidadDespachada * factorMerma;
            // Percentage amounts take the mix unit when one is given, otherwise they fall back to
            // the item's own unit.
            var unidad = receta.Modo == RecetaModo.Mezcla ? unidadMezcla ?? item.Unidad : item.Unidad;
            // Lines with zero quantity are dropped, so callers never receive an empty consumption.
            if (cantidad > 0) consumos.Add(new ConsumoComponente(productId, item.DepositoPorDefectoId, cantidad, unidad));
        }
        return consumos;
    }
}
