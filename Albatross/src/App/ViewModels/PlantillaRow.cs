namespace Albatross.App.ViewModels;

/// <summary>
/// Una fila de la sección "Plantillas de impresión" del panel de configuración
/// (<c>ConfigHubWindow</c>): una plantilla instalada desde el sitio, con su versión
/// instalada y los módulos a los que está asociada.
/// </summary>
public sealed record PlantillaRow(
    string Id,
    string Nombre,
    int Version,
    string Estado,
    string Modulos);
