/*
 * Models a recipe for a finished product as a list of components, either inventoried products or
 * free-named entries, plus an optional waste percentage. Create validates the product id, density
 * and waste, and the Agregar methods build each item through RecetaItem with this recipe's Id.
 * EstaBalanceada checks completeness: in Mezcla mode the item values act as percentages that must
 * total 100 together with the waste.
 */
namespace Albatross.Core.Pesaje;

public sealed class Receta
{
    /// <summary>
    /// Only this class changes the list; Items exposes it read-only, and items keep call order with
    /// no check for repeated components.
    /// </summary>
    private readonly List<RecetaItem> _items = [];

    public Guid Id { get; private set; }
    public Guid ProductoTerminadoId { get; private set; }
    public RecetaModo Modo { get; private set; }
    public UnidadReceta UnidadBase { get; private set; }
    public decimal? Densidad { get; private set; }
    public decimal? MermaPorcentaje { get; private set; }
    public bool Activa { get; private set; }

    public IReadOnlyList<RecetaItem> Items => _items;

    private Receta() { }

    public static Receta Create(
        Guid productoTerminadoId,
        RecetaModo modo,
        UnidadReceta unidadBase = UnidadReceta.Tonelada,
        decimal? densidad = null,
        decimal? mermaPorcentaje = null)
    {
        if (productoTerminadoId == Guid.Empty)
            throw new ArgumentException(
                "La receta necesita un producto terminado.", nameof(productoTerminadoId));
        // Null density is allowed; only a supplied value of zero or less is rejected.
        if (densidad.HasValue && densidad.Value <= 0)
            throw new ArgumentException("La densidad tiene que ser positiva.", nameof(densidad));
        // Waste must be in [0, 100): 100 would leave no room for components in Mezcla mode.
        if (mermaPorcentaje is < 0 or >= 100)
            throw new ArgumentException(
                "La merma tiene que estar entre 0 y 100.", nameof(mermaPorcentaje));

        return new Receta
        {
            Id = Guid.NewGuid(),
            ProductoTerminadoId = productoTerminadoId,
            Modo = modo,
            UnidadBase = unidadBase,
            Densidad = densidad,
            MermaPorcentaje = mermaPorcentaje,
            Activa = true
        };
    }

    public RecetaItem AgregarInventariado(
        Guid componenteProductId, decimal valor, string unidad, Guid? depositoPorDefectoId = null)
    {
        var item = RecetaItem.Inventariado(
            Id, componenteProductId, valor, unidad, depositoPorDefectoId);
        _items.Add(item);
        return item;
    }

    public RecetaItem AgregarNoInventariado(string nombreLibre, decimal valor, string unidad)
    {
        var item = RecetaItem.NoInventariado(Id, nombreLibre, valor, unidad);
        _items.Add(item);
        return item;
    }

    public void QuitarItem(Guid itemId)
    {
        // Removes every item with that Id, and does nothing when none matches.
        _items.RemoveAll(item => item.Id == itemId);
    }

    public void SetMerma(decimal? mermaPorcentaje)
    {
        // Same range as Create; a null value does not match the pattern, so it passes and clears
        // the waste.
        if (mermaPorcentaje is < 0 or >= 100)
            throw new ArgumentException(
                "La merma tiene que estar entre 0 y 100.", nameof(mermaPorcentaje));
        MermaPorcentaje = mermaPorcentaje;
    }

    public void Activar() => Activa = true;

    public void Desactivar() => Activa = false;

    /// <summary>
    /// Verifica que la receta tenga componentes y que, en modo Mezcla,
    /// los ítems más la merma sumen 100 (tolerancia de un centésimo). En modo
    /// Cantidades basta con tener componentes. El mensaje describe el
    /// problema concreto.
    /// </summary>
    public bool EstaBalanceada(out string? error)
    {
        if (_items.Count == 0)
        {
            error = "La receta no tiene componentes.";
            return false;
        }

        if (Modo == RecetaModo.Cantidades)
        {
            error = null;
            return true;
        }

        // Missing waste counts as zero, e.g. items 60 and 35 with 5% waste give 100 and pass,
        // while 60 and 35 alone give 95 and fail.
        var total = _items.Sum(i => i.Valor) + MermaPorcentaje.GetValueOrDefault();
        // Allows rounding slack of one hundredth, so a total of 100.005 still passes but 100.02
        // does not.
        if (Math.Abs(total - 100m) > 0.01m)
        {
            error = $"Los porcentajes (más la merma) suman {total:0.##}%, tienen que dar 100%.";
            return false;
        }

        error = null;
        return true;
    }
}
