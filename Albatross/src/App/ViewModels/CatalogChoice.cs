namespace Albatross.App.ViewModels;

/// <summary>
/// Opción de catálogo: <c>Id</c> del item, <c>Name</c> para mostrar y
/// <c>CodeLabel</c> con el label del code system.
/// </summary>
public sealed record CatalogChoice(Guid Id, string Name, string CodeLabel);
