/*
 * Create rejects a blank template id, trims it and stamps a new random Id, taking the version
 * number and time exactly as given with no range check.
 */
namespace Albatross.Core.Pesaje;

/// <summary>
/// Constancia local de que una plantilla se aplicó: el id, la versión y
/// cuándo se aplicó.
/// </summary>
public sealed class PlantillaAplicada
{
    public Guid Id { get; private set; }

    public string PlantillaId { get; private set; } = string.Empty;

    public int Version { get; private set; }

    public DateTimeOffset FechaAplicada { get; private set; }

    private PlantillaAplicada() { }

    public static PlantillaAplicada Create(string plantillaId, int version, DateTimeOffset cuando)
    {
        if (string.IsNullOrWhiteSpace(plantillaId))
            throw new ArgumentException(
                "El registro necesita el id de la plantilla.", nameof(plantillaId));
        return new PlantillaAplicada
        {
            Id = Guid.NewGuid(),
            PlantillaId = plantillaId.Trim(),
            Version = version,
            FechaAplicada = cuando
        };
    }

    /// <summary>
    /// Overwrites version and date together in place, keeping Id and PlantillaId; the new version
    /// is not compared with the old one, so it can go down.
    /// </summary>
    public void ActualizarVersion(int version, DateTimeOffset cuando)
    {
        Version = version;
        FechaAplicada = cuando;
    }
}
