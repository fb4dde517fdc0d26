using System;
using System.Globalization;

namespace Albatross.Core.Pesaje;

/// <summary>
/// Normalización de unidades de stock. Familia peso: kg y tn. Volumen (m³) no se
/// convierte nunca a peso, así que se agrupa como unidad distinta.
/// </summary>
public static class StockUnits
{
    /// <summary>
    /// Umbral a partir del cual el saldo se muestra en TONELADAS en vez de KG.
    /// </summary>
    public const decimal UmbralToneladas = 100_000m;

    /// <summary>
    /// Normaliza una unidad: trim, minúscula, sinónimos exactos
    /// (kg / kilo / kilogramo, tn / ton / toneladas, m3 / metro cúbico) → su forma canónica.
    /// Cualquier unidad desconocida se devuelve normalizada (trim + minúscula) sin adivinar.
    /// </summary>
    /// <param name="unidad">Unidad cruda ingresada por el operador (puede ser null).</param>
    /// <returns>Unidad normalizada con canon aplicado o, si no hay canon, la versión trim+lower.</returns>
    public static string Normalizar(string? unidad)
    {
        // A null or blank unit becomes an empty string instead of throwing, so unknown units pass
        // through.
        var u = (unidad ?? string.Empty).Trim().ToLowerInvariant();
        // Matching is on the lowercased form, so "KG" and " Kg " both map to "kg". A bare "t" is
        // treated as tonnes.
        return u switch
        {
            "kg" or "kgs" or "kilo" or "kilos" or "kilogramo" or "kilogramos" => "kg",
            "tn" or "ton" or "toneladas" or "t" or "tonelada" => "tn",
            "m3" or "m³" or "metro cubico" or "metro cúbico" or "metros cubicos" or "metros cúbicos" => "m³",
            _ => u
        };
    }

    /// <summary>
    /// true sii la unidad (normalizada) pertenece a la familia PESO: kg o tn.
    /// </summary>
    public static bool EsPeso(string? unidad)
    {
        var normalizada = Normalizar(unidad);
        return normalizada is "kg" or "tn";
    }

    /// <summary>
    /// Convierte una cantidad de la unidad dada a kg. Si la unidad no es kg ni tn,
    /// devuelve null — el caller decide qué hacer ante ese hueco.
    /// </summary>
    public static decimal? AKg(decimal cantidad, string? unidad) => Normalizar(unidad) switch
    {
        "kg" => cantidad,
        "tn" => cantidad * 1000m,
        _ => null
    };

    /// <summary>
    /// Familia usada como clave de agrupación del saldo: para unidades de PESO colapsa
    /// kg y tn a "kg"; para cualquier otra unidad devuelve la forma normalizada.
    /// </summary>
    /// <param name="unidad">Unidad cruda del movimiento.</param>
    /// <returns>"kg" para peso; la unidad normalizada para todo lo demás.</returns>
    public static string FamiliaSaldo(string unidad) =>
        EsPeso(unidad) ? "kg" : Normalizar(unidad);

    /// <summary>
    /// Convierte un movimiento a su cantidad con signo para SUMAR en el saldo: kg/tn se
    /// pasan a kg vía <see cref="AKg"/>; si la unidad no es de peso se usa el valor crudo.
    /// El signo sale de <see cref="StockMovementKindExtensions.Signo"/>.
    /// </summary>
    /// <param name="movimiento">Movimiento del ledger (tipo + cantidad en su unidad).</param>
    /// <returns>Cantidad con signo, en kg cuando se pudo convertir; en su unidad cruda si no.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Si <see cref="StockMovementKind"/> no es un valor conocido.</exception>
    public static decimal CantidadConSignoEnSaldo(StockMovement movimiento)
    {
        var signo = movimiento.Kind.Signo();
        // A non-weight unit keeps its raw quantity, so m³ and kg must never be summed together.
        // Grouping by FamiliaSaldo keeps them apart. For example, 2 tn gives 2000.
        var cantidadKg = AKg(movimiento.Quantity, movimiento.Unit) ?? movimiento.Quantity;
        return cantidadKg * signo;
    }

    /// <summary>
    /// Renderiza un saldo YA expresado en kg: &lt; 100 t → "X kg"; ≥ 100 t → "X.Y tn".
    /// El signo se preserva tanto en kg como en toneladas.
    /// </summary>
    public static string FormatearKg(decimal kg)
    {
        // The threshold compares the absolute value, so −150000 kg shows as "-150 tn", while 99999
        // kg stays as "99999 kg".
        return Math.Abs(kg) >= UmbralToneladas
            ? (kg / 1000m).ToString("0.##", CultureInfo.CurrentCulture) + " tn"
            : kg.ToString("0.##", CultureInfo.CurrentCulture) + " kg";
    }

    /// <summary>
    /// Renderiza un subtotal con su unidad original: si la unidad normalizada es kg
    /// delega en <see cref="FormatearKg"/>; para cualquier otra unidad lo deja en su
    /// unidad de origen. La cantidad preserva su signo tal cual llega.
    /// </summary>
    /// <param name="cantidad">Cantidad del saldo en su unidad original (puede ser negativa).</param>
    /// <param name="unidad">Unidad original del saldo.</param>
    /// <returns>"X kg" / "X.Y tn" para kg; "X unidad" para el resto.</returns>
    public static string FormatearSaldo(decimal cantidad, string unidad)
    {
        // Only a unit whose normalized form is "kg" is routed to FormatearKg; "tn" falls through
        // and is printed raw. The cantidad is expected to be in kg already when the unit is kg.
        var normalizada = Normalizar(unidad);
        return normalizada == "kg"
            ? FormatearKg(cantidad)
            : (cantidad.ToString("0.###", CultureInfo.CurrentCulture) + " " + unidad).Trim();
    }
}
