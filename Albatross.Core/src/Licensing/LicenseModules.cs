using System;

namespace Albatross.Core.Licensing;

/// Catálogo de módulos de la licencia. Los códigos son estables (se firman, no se renombran): son
/// palabras genéricas porque una licencia puede habilitar funcionalidad en más de un producto.
public static class LicenseModules
{
    /// <summary>Pesaje en balanza de camiones.</summary>
    public const string Pesaje = "pesaje";

    /// <summary>Stock: control de inventario.</summary>
    public const string Stock = "stock";

    /// <summary>Stock con recetas. Código propio, independiente de <see cref="Stock"/>.</summary>
    public const string StockRecetas = "stock-recetas";

    /// <summary>
    /// Si la licencia de <paramref name="state"/> habilita el módulo <paramref name="modulo"/>.
    /// En prueba devuelve true; en demo, false.
    /// </summary>
    public static bool IncluyeModulo(this LicenseState state, string modulo)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A blank module name is never included, even during the trial.
        if (string.IsNullOrWhiteSpace(modulo)) return false;

        // Durante el período de prueba hay acceso completo: el operador evalúa el producto entero
        // antes de comprar la licencia.
        if (state.Estado == LicenseStatus.Prueba) return true;

        // Demo, or an activated state with no license data or no module list, grants no modules.
        if (state.Estado != LicenseStatus.Activada || state.Licencia?.Modulos is not { } modulos)
            return false;

        // The match ignores case and surrounding spaces on both sides, so " PESAJE " in a license
        // matches "pesaje".
        return Array.Exists(modulos, m => string.Equals(m?.Trim(), modulo.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// Hasta el 23/02/2027 inclusive estos módulos vienen bonificados por la promoción de
    /// lanzamiento, con una fecha fija.
    public static readonly DateOnly BonificacionLanzamientoHasta = new(2027, 2, 23); // inclusive
    /// <summary>
    /// The bonus is a separate rule from IncluyeModulo. Callers must check EstaBonificado
    /// themselves; IncluyeModulo does not grant Stock during the promotion.
    /// </summary>
    private static readonly string[] ModulosBonificadosPorLanzamiento = [Stock];

    /// <summary>Si el módulo está bonificado hoy por la promoción de lanzamiento.</summary>
    public static bool EstaBonificado(string modulo, DateOnly hoy)
        => hoy <= BonificacionLanzamientoHasta &&
           Array.Exists(ModulosBonificadosPorLanzamiento, m => string.Equals(m, modulo?.Trim(), StringComparison.OrdinalIgnoreCase));
}
