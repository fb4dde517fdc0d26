namespace Albatross.Core.Pesaje;

/// <summary>
/// Un componente de una <see cref="Receta"/>. <b>Inventariado</b>: referencia a
/// un producto y descuenta stock al despachar.
/// <b>No inventariado</b>: un CONCEPTO con nombre libre que se cobra pero no
/// descuenta stock. El valor es la cantidad por unidad despachada (cantidades)
/// o el porcentaje de la mezcla (porcentajes).
/// </summary>
public sealed class RecetaItem
{
    /// <summary>
    /// EsInventariado decides which optional members are set: the product and deposit apply only to
    /// inventoried items, the free name only to non-inventoried ones.
    /// </summary>
    public Guid Id { get; private set; }
    public Guid RecetaId { get; private set; }
    public bool EsInventariado { get; private set; }
    /// <summary>Solo inventariado: el producto consumido.</summary>
    public Guid? ComponenteProductId { get; private set; }
    /// <summary>Solo no inventariado: el concepto de costo.</summary>
    public string? NombreLibre { get; private set; }
    /// <summary>Cantidad por unidad despachada (Cantidades) o porcentaje de la mezcla (Mezcla).</summary>
    public decimal Valor { get; private set; }
    /// <summary>La unidad del valor.</summary>
    public string Unidad { get; private set; } = string.Empty;
    /// <summary>Solo inventariado: de donde se descuenta.</summary>
    public Guid? DepositoPorDefectoId { get; private set; }

    /// <summary>
    /// Instances come only from the two factories, so every item passes the value and unit checks.
    /// </summary>
    private RecetaItem() { }

    /// <summary>Un componente inventariado: consume el producto y descuenta stock.</summary>
    internal static RecetaItem Inventariado(Guid recetaId, Guid componenteProductId, decimal valor, string unidad, Guid? depositoPorDefectoId) =>
        new()
        {
            Id = Guid.NewGuid(),
            RecetaId = recetaId,
            EsInventariado = true,
            ComponenteProductId = componenteProductId == Guid.Empty ? throw new ArgumentException("Un componente inventariado necesita un producto.", nameof(componenteProductId)) : componenteProductId,
            Valor = ValidarValor(valor),
            Unidad = ValidarUnidad(unidad),
            DepositoPorDefectoId = depositoPorDefectoId,
        };

    /// <summary>Un concepto de costo no inventariado: se cobra, no descuenta stock.</summary>
    internal static RecetaItem NoInventariado(Guid recetaId, string nombreLibre, decimal valor, string unidad) =>
        new()
        {
            Id = Guid.NewGuid(),
            RecetaId = recetaId,
            EsInventariado = false,
            NombreLibre = string.IsNullOrWhiteSpace(nombreLibre)
                ? throw new ArgumentException("Un componente no inventariado necesita un nombre.", nameof(nombreLibre))
                : nombreLibre.Trim(),
            Valor = ValidarValor(valor),
            Unidad = ValidarUnidad(unidad),
        };

    /// <summary>
    /// Zero or negative values are rejected here, so every item's Valor is strictly positive in
    /// both recipe modes.
    /// </summary>
    private static decimal ValidarValor(decimal valor) =>
        valor > 0 ? valor : throw new ArgumentException("El valor de un componente tiene que ser positivo.", nameof(valor));

    /// <summary>
    /// The unit is stored trimmed, so units differing only by surrounding spaces are stored the
    /// same.
    /// </summary>
    private static string ValidarUnidad(string unidad) =>
        string.IsNullOrWhiteSpace(unidad) ? throw new ArgumentException("El componente necesita una unidad.", nameof(unidad)) : unidad.Trim();
}
