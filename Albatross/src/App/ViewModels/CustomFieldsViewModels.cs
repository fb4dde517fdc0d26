using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.ViewModels;

public sealed record CustomFieldTypeChoice( CustomFieldType Value, string Display );

public sealed record CustomFieldTargetChoice( CustomFieldTarget Value, string Display );

public static class CustomFieldTypes
{
    public static string Display( CustomFieldType type ) => type switch
    {
        CustomFieldType.Texto => "Texto",
        CustomFieldType.Numero => "Número",
        CustomFieldType.Fecha => "Fecha",
        CustomFieldType.Booleano => "Sí / No",
        CustomFieldType.Lista => "Lista de opciones",
        _ => type.ToString(),
    };

    /// <summary>
    /// This list fixes the order of the type picker. A new CustomFieldType has to be added here as
    /// well as to Display.
    /// </summary>
    public static IReadOnlyList<CustomFieldTypeChoice> All { get; } =
    [
        new( CustomFieldType.Texto, Display( CustomFieldType.Texto ) ),
        new( CustomFieldType.Numero, Display( CustomFieldType.Numero ) ),
        new( CustomFieldType.Fecha, Display( CustomFieldType.Fecha ) ),
        new( CustomFieldType.Booleano, Display( CustomFieldType.Booleano ) ),
        new( CustomFieldType.Lista, Display( CustomFieldType.Lista ) ),
    ];
}

public static class CustomFieldTargets
{
    public static string Display( CustomFieldTarget target ) => target switch
    {
        CustomFieldTarget.Cliente => "Cliente",
        CustomFieldTarget.Transportista => "Transportista",
        CustomFieldTarget.Producto => "Producto",
        CustomFieldTarget.Pesada => "Pesada (formulario de pesaje)",
        _ => target.ToString(),
    };

    /// <summary>
    /// This list fixes the order of the target picker. A target left out here can't be chosen,
    /// although Display still names it.
    /// </summary>
    public static IReadOnlyList<CustomFieldTargetChoice> All { get; } =
    [
        new( CustomFieldTarget.Cliente, Display( CustomFieldTarget.Cliente ) ),
        new( CustomFieldTarget.Transportista, Display( CustomFieldTarget.Transportista ) ),
        new( CustomFieldTarget.Producto, Display( CustomFieldTarget.Producto ) ),
        new( CustomFieldTarget.Pesada, Display( CustomFieldTarget.Pesada ) ),
    ];
}

public sealed class CustomFieldRow
{
    public required Guid Id { get; init; }

    public required CustomFieldTarget Target { get; init; }

    public required string Key { get; init; }

    public required string Label { get; init; }

    public required CustomFieldType Type { get; init; }

    public required string Options { get; init; }

    public required int Order { get; init; }

    public required bool IsRequired { get; init; }

    public required bool IsActive { get; init; }

    public string TypeDisplay => CustomFieldTypes.Display( Type );

    public string RequiredDisplay => IsRequired ? "Sí" : "No";

    public string StatusDisplay => IsActive ? "Activo" : "Desactivado";

    /// <summary>
    /// Options are stored one per line. For example, "A\n\n B \n" shows as "A, B", because empty
    /// lines are dropped and entries are trimmed.
    /// </summary>
    public string OptionsSummary =>
        Type == CustomFieldType.Lista && !string.IsNullOrWhiteSpace( Options )
            ? string.Join( ", ", Options.Split( '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries ) )
            : "";

    public static CustomFieldRow From( CustomFieldDefinition field ) => new()
    {
        Id = field.Id,
        Target = field.Target,
        Key = field.Key,
        Label = field.Label,
        Type = field.Type,
        Options = field.Options,
        Order = field.Order,
        IsRequired = field.IsRequired,
        IsActive = field.IsActive,
    };
}

/// <summary>
/// Renders the user-defined ("custom") fields for one item, on both the admin side (to fill in a
/// product / client / transporter) and the operators side (inside a weighing). Holds the fields
/// and the values, loads both for a given item, and serialises the values back to JSON.
///
/// It takes the same <c>Func&lt;PesajeDbContext&gt;</c> the rest of the app uses (a scoped context
/// for the Admin side, a fresh one per call for the live Operators screens), so it stays decoupled
/// from the app host.
/// </summary>
public sealed class CustomFieldsEditorViewModel : ObservableObject
{
    private readonly Func<PesajeDbContext> _createDbContext;

    public ObservableCollection<CustomFieldValueViewModel> Items { get; } = new();

    public CustomFieldsEditorViewModel( Func<PesajeDbContext> createDbContext )
    {
        _createDbContext = createDbContext;
    }

    /// <summary>True when the current target type has no fields — the section can hide itself.</summary>
    public bool HasFields => Items.Count > 0;

    /// <summary>
    /// Loads the admin-side field definitions for <paramref name="target"/> and fills their values
    /// from the given <c>CustomDataJson</c>.
    /// </summary>
    public async Task LoadAsync( CustomFieldTarget target, string? customDataJson )
    {
        await using var db = _createDbContext();

        var fields = await db.CustomFieldDefinitions
            .Where( f => f.Target == target && f.IsActive )
            .OrderBy( f => f.Order )
            .ThenBy( f => f.Label )
            .ToListAsync();

        var values = CustomValues.Parse( customDataJson );

        // Items is cleared only after both awaits finish, so the list stays as it was if the query
        // or the parse throws, and a bound view never shows an empty form between the two steps.
        Items.Clear();
        foreach ( var field in fields )
        {
            // A key missing from the JSON leaves value null, so the field starts blank; a stored
            // key with no active definition is never loaded but is not deleted here either.
            values.TryGetValue( field.Key, out var value );
            Items.Add( new CustomFieldValueViewModel( field, value ) );
        }

        // HasFields is computed from Items.Count and raises no notice by itself, so it has to be
        // raised after each load or clear.
        OnPropertyChanged( nameof( HasFields ) );
    }

    /// <summary>
    /// Loads the extended fields (<c>CatalogColumn</c>) of the catalog <paramref name="catalogId"/>
    /// and fills their values from the given <c>CustomDataJson</c>. Active only — a removed column
    /// drops out of the form but its value stays in the stored JSON (fail-open, like the rest of
    /// the system).
    /// </summary>
    public async Task LoadForCatalogAsync( Guid catalogId, string? customDataJson )
    {
        await using var db = _createDbContext();

        var columns = await db.CatalogColumns
            .Where( c => c.CatalogId == catalogId && c.IsActive )
            .OrderBy( c => c.Order )
            .ThenBy( c => c.Label )
            .ToListAsync();

        var values = CustomValues.Parse( customDataJson );

        Items.Clear();
        foreach ( var column in columns )
        {
            values.TryGetValue( column.Key, out var value );
            // Catalog columns have no definition record, so the value view model is built from the
            // column's parts, with OptionList standing in for the options text.
            Items.Add( new CustomFieldValueViewModel( column.Key, column.Label, column.Type, column.IsRequired, column.OptionList, value ) );
        }

        OnPropertyChanged( nameof( HasFields ) );
    }

    public void Clear()
    {
        Items.Clear();
        OnPropertyChanged( nameof( HasFields ) );
    }

    /// <summary>
    /// Blanks every value in place, keeping the loaded definitions. Used when the user starts a
    /// new record, so the inputs the user just typed into are actually cleared (a fresh
    /// <see cref="LoadAsync"/> would replace them and, because the property didn't really change,
    /// would not refresh the bound fields).
    /// </summary>
    public void ResetValues()
    {
        // Each value is set in place so every bound input gets its own change notice; the
        // definitions, their order and HasFields stay the same.
        foreach ( var item in Items )
            item.Value = "";
    }

    /// <summary>
    /// The current values as the <c>CustomDataJson</c> to store: only non-blank entries, keyed by
    /// the stable <c>Key</c>. Empty string when nothing was filled.
    /// </summary>
    public string ToJson()
    {
        var values = new Dictionary<string, string>( StringComparer.Ordinal );
        foreach ( var item in Items )
            values[item.Key] = item.Value;

        return CustomValues.Serialize( values );
    }

    /// <summary>
    /// Marks each field with a message when a required one is blank or a number one doesn't parse,
    /// and returns whether the form is complete. Numeric values are left as the operator typed
    /// them (they aren't normalised to the invariant separator).
    /// </summary>
    public bool TryValidate( out string? error )
    {
        error = null;
        foreach ( var item in Items )
        {
            string? message = null;
            // Required is checked before number, so a blank required number field gets only the
            // "missing" message, and a blank optional number is always valid.
            if ( item.IsRequired && string.IsNullOrWhiteSpace( item.Value ) )
                message = $"Falta completar \"{item.Label}\".";
            else if ( item.IsNumber && !string.IsNullOrWhiteSpace( item.Value ) && !decimal.TryParse( item.Value, out _ ) )
                message = $"El campo \"{item.Label}\" tiene que ser un número.";

            item.HasError = message is not null;
            // Only the first failing field's message is returned, in display order, but the loop
            // keeps going so every item gets its HasError set or cleared.
            error ??= message;
        }

        return error is null;
    }
}

/// <summary>
/// Turns a serialised <c>CustomDataJson</c> into the short "Label: value" line shown under an
/// article or client on the weigh form (so the operator sees the data they just saved). Empty when
/// there is nothing to show (no overlay, no values, or no defined fields for the target/catalog).
/// </summary>
public static class CustomFieldSummary
{
    public static string Build( string? customDataJson, IReadOnlyList<(string Key, string Label)> labelsByKey )
    {
        // Returns early so no JSON is parsed when there is nothing to show. For example, with
        // labels [("lot", "Lote"), ("ori", "Origen")] and a value only for lot, the result is
        // "Lote: L-12".
        if ( string.IsNullOrWhiteSpace( customDataJson ) || labelsByKey.Count == 0 )
            return "";

        var values = CustomValues.Parse( customDataJson );
        var parts = new List<string>();
        // Parts follow the order of labelsByKey, not the order of the JSON, and blank values are
        // skipped so no "Label: " with nothing after it ever appears.
        foreach ( var ( key, label ) in labelsByKey )
            if ( values.TryGetValue( key, out var value ) && !string.IsNullOrWhiteSpace( value ) )
                parts.Add( $"{label}: {value}" );

        return string.Join( "  ·  ", parts );
    }
}
