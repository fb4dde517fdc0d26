using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

/// <summary>
/// Matching de nombres de catálogo independiente de mayúsculas y acentos (paridad con el web
/// <c>normText</c> y con <c>Albatross.Data.Entities.NormalizedName</c>): un registro importado por
/// código, con el nombre en mayúsculas, tiene que reconocerse igual al elegir el mismo registro al
/// finalizar una pesada — sin esto, el autocomplete crearía un duplicado del ya existente.
/// </summary>
internal static class CatalogMatch
{
    /// <summary>Quita los acentos (descomposición Unicode) y pasa a mayúsculas.</summary>
    public static string Normalize(string? value)
    {
        // Null, empty and whitespace-only all normalize to empty, which callers treat as "no
        // match".
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // FormD splits accented letters into base letter plus combining mark so the marks can be
        // removed below.
        var descompuesto = value.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        // Recomposing to FormC before uppercasing keeps any surviving combining sequences in
        // canonical form; invariant uppercase avoids culture-specific casing.
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>
    /// Two blank values compare equal here, since both normalize to empty.
    /// </summary>
    public static bool Equal(string? a, string? b) => Normalize(a) == Normalize(b);

    /// <summary>Busca el primero cuyo valor normalizado coincide — traemos la lista y comparamos en
    /// memoria porque el normalizador (<see cref="Normalize"/>) no tiene equivalente SQL.</summary>
    public static Task<T?> FindExactAsync<T>(IQueryable<T> source, Func<T, string> selector, string query) where T : class =>
        FindExactAsync(source, [selector], query);

    /// <summary>Como <see cref="FindExactAsync{T}(IQueryable{T}, Func{T, string}, string)"/> pero
    /// chequea coincidencia contra varios campos (ej. reutilizar un registro existente por código o
    /// por nombre al finalizar, desde el autocomplete) — paridad con el web <c>creatableLookup.
    /// findExactByAnyAlias</c>.</summary>
    public static async Task<T?> FindExactAsync<T>(IQueryable<T> source, Func<T, string?>[] selectors, string query) where T : class
    {
        var target = Normalize(query);
        if (target.Length == 0)
        {
            return null;
        }

        // Loads the whole table on each call, so cost grows with catalog size.
        var all = await source.ToListAsync();
        // The first item in load order wins when several match; load order is not specified here.
        return all.FirstOrDefault(item => selectors.Any(s => Normalize(s(item)) == target));
    }

    /// <summary>Coincidencias por prefijo normalizado primero y "contiene" como fallback ante un error
    /// de tipeo.</summary>
    public static async Task<List<T>> SearchAsync<T>(IQueryable<T> source, Func<T, string?>[] fields, string query, int max = 8) where T : class
    {
        var needle = Normalize(query);
        if (needle.Length == 0)
        {
            return [];
        }

        // Paridad con el web (creatableLookup.searchMultiAlias) y con SqlitePesajeStore.SearchAsync:
        // tokens independientes (orden no importa — "VAZQUEZ ALBERTO" encuentra "ALBERTO VAZQUEZ") y,
        // de prepo, colapso de espacios — para cuando ambos se dan juntos ("VAZQUEZALBERTO" sí
        // encuentra "ALBERTO VAZQUEZ").
        var tokens = needle.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The space-free form lets "VAZQUEZALBERTO" match "ALBERTO VAZQUEZ".
        var sinEspacios = needle.Replace(" ", string.Empty);

        var all = await source.ToListAsync();
        var matched = all.Where(item => fields.Any(f => Coincide(Normalize(f(item)), tokens, sinEspacios)));
        var ranked = matched
            .OrderByDescending(item => fields.Any(f => Normalize(f(item)).StartsWith(needle, StringComparison.Ordinal)));

        // Truncation happens after ranking, so prefix matches are kept over contains matches.
        return ranked.Take(max).ToList();
    }

    private static bool Coincide(string textoNorm, string[] tokens, string sinEspacios) =>
        tokens.All(t => textoNorm.Contains(t, StringComparison.Ordinal)) ||
        (sinEspacios.Length > 0 && textoNorm.Replace(" ", string.Empty).Contains(sinEspacios, StringComparison.Ordinal));
}
