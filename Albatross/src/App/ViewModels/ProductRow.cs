/*
 * Flattens a Product and a precomputed custom summary into an immutable grid row, adding a Spanish
 * active or inactive label derived from IsActive.
 */
namespace Albatross.App.ViewModels;

using Albatross.Core.Pesaje;

/// <summary>Fila de la grilla de productos.</summary>
public sealed record ProductRow(Guid Id, string Code, string Description, string Unit, bool IsActive, string CustomSummary)
{
    public string StatusDisplay => IsActive ? "Activo" : "Inactivo";

    public static ProductRow From(Product product, string customSummary) =>
        new(product.Id, product.Code, product.Description, product.Unit, product.IsActive, customSummary);
}
