/*
 * Flattens a Carrier into a grid row, turning a null tax id or address into an empty string and
 * the active flag into display text.
 */
using Albatross.Core.Pesaje;

namespace Albatross.App.ViewModels;

/// <summary>Una fila de la grilla «Clientes y transportistas» de Administración.</summary>
public sealed record CarrierRow(
    Guid Id,
    string Name,
    string TaxId,
    string Address,
    bool IsActive,
    string CustomSummary)
{
    public string StatusDisplay => IsActive ? "Activo" : "Inactivo";

    public static CarrierRow From(Carrier carrier, string customSummary) =>
        new(carrier.Id, carrier.Name, carrier.TaxId ?? "", carrier.Address ?? "", carrier.IsActive, customSummary);
}
