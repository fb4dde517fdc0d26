using Albatross.Core.Pesaje.Catalogs;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.App.ViewModels;

/// <summary>Una fila de la grilla «Columnas del catálogo» de Administración.</summary>
public sealed class CatalogColumnRow
{
    public required Guid Id { get; init; }
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required CustomFieldType Type { get; init; }
    public required string? Options { get; init; }
    public required int Order { get; init; }
    public required bool IsRequired { get; init; }
    public required bool IsActive { get; init; }

    public string TypeDisplay => CustomFieldTypes.Display(Type);
    public string RequiredDisplay => IsRequired ? "Sí" : "No";
    public string StatusDisplay => IsActive ? "Activo" : "Desactivado";

    /// <summary>Vista compacta de las opciones de una columna de tipo <c>select</c>, para no mostrar el
    /// string pelado con <c>\n</c> embebidos.</summary>
    public string OptionsSummary => Type != CustomFieldType.Lista || string.IsNullOrWhiteSpace(Options)
        ? ""
        : string.Join(", ", Options.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public static CatalogColumnRow From(CatalogColumn column) => new()
    {
        Id = column.Id,
        Key = column.Key,
        Label = column.Label,
        Type = column.Type,
        Options = column.Options,
        Order = column.Order,
        IsRequired = column.IsRequired,
        IsActive = column.IsActive
    };
}
