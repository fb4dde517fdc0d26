/*
 * Flattens a Client into an immutable row record, adding a caller-supplied summary and a text
 * label for its active flag.
 */
using Albatross.Core.Pesaje;

namespace Albatross.App.ViewModels;

public sealed record ClientRow(
    Guid Id,
    string Name,
    string TaxId,
    string Address,
    bool IsActive,
    string CustomSummary)
{
    public string StatusDisplay => IsActive ? "Activo" : "Inactivo";

    /// <summary>
    /// A null tax ID or address becomes an empty string, so rows built here never hold null in
    /// those fields.
    /// </summary>
    public static ClientRow From(Client client, string customSummary) => new(
        client.Id,
        client.Name,
        client.TaxId ?? "",
        client.Address ?? "",
        client.IsActive,
        customSummary);
}
