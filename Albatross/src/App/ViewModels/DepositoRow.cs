using Albatross.Core.Pesaje;

namespace Albatross.App.ViewModels;

/// <summary>
/// Fila del listado de depósitos, con su estado legible.
/// </summary>
public sealed record DepositoRow(Guid Id, string Name, string Description, bool IsActive)
{
    public string StatusDisplay => IsActive ? "Activo" : "Inactivo";

    /// <summary>
    /// A null description becomes empty so the list never has to deal with null text.
    /// </summary>
    public static DepositoRow From(Deposito deposito) =>
        new(deposito.Id, deposito.Name, deposito.Description ?? "", deposito.IsActive);
}
