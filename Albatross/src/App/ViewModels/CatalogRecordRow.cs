namespace Albatross.App.ViewModels;

/// <summary>
/// Fila tipo para listas de records. <c>IsActive</c> deriva
/// <c>StatusDisplay</c>.
/// </summary>
public sealed class CatalogRecordRow
{
    public required Guid Id { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// Required but nullable: every initializer must set it explicitly, even to null.
    /// </summary>
    public required string? CustomSummary { get; init; }
    public required bool IsActive { get; init; }
    /// <summary>
    /// Computed on each read; IsActive is init-only, so the label never changes after construction.
    /// </summary>
    public string StatusDisplay => IsActive ? "Activo" : "Desactivado";
}
