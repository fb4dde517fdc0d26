namespace Albatross.App.Plantillas;

/// <summary>
/// Una plantilla de configuración que se puede aplicar al local: su id, nombre, versión y los
/// módulos de licencia a los que corresponde.
/// </summary>
public sealed record Plantilla(string Id, string Nombre, int Version, string[] ModulosEsperados);

/// <summary>Catálogo embebido de plantillas (funciona offline).</summary>
public static class PlantillaCatalog
{
    private static readonly Plantilla[] Embebidas = [];

    public static IReadOnlyList<Plantilla> Disponibles() => Embebidas;
}
