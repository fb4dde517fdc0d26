using Albatross.Core.Licensing;
using Albatross.Core.Pesaje;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.Plantillas;

/// <summary>Lo que dejó la aplicación de una plantilla, para mostrar en pantalla.</summary>
public sealed record ResultadoPlantilla(string Resumen);

/// <summary>Aplica una plantilla y deja constancia en <see cref="PesajeDbContext.PlantillasAplicadas"/> (una fila por plantilla).</summary>
public static class AplicadorPlantilla
{
    public static async Task<ResultadoPlantilla> AplicarAsync(Plantilla plantilla, PesajeDbContext db, string settingsDirectory)
    {
        var ahora = DateTimeOffset.Now;
        var previa = await db.PlantillasAplicadas.FirstOrDefaultAsync(p => p.PlantillaId == plantilla.Id);
        var resumen = previa is null
            ? $"Versión {plantilla.Version} registrada."
            : $"Versión {plantilla.Version} registrada (antes v{previa.Version}).";
        if (previa is null)
            db.PlantillasAplicadas.Add(PlantillaAplicada.Create(plantilla.Id, plantilla.Version, ahora));
        else
            previa.ActualizarVersion(plantilla.Version, ahora);
        await db.SaveChangesAsync();
        return new ResultadoPlantilla(resumen);
    }
}

/// <summary>Aplica las plantillas del catálogo que corresponden a los módulos de la licencia activa.</summary>
public static class ProvisioningPlantilla
{
    public static async Task AplicarDeLicenciaAsync(PesajeDbContext db, string settingsDirectory, LicenseState estado)
    {
        if (estado.Licencia is not { } licencia) return;
        foreach (var plantilla in PlantillaCatalog.Disponibles())
        {
            if (plantilla.ModulosEsperados.Length == 0
                || !plantilla.ModulosEsperados.All(m => licencia.Modulos.Contains(m, StringComparer.OrdinalIgnoreCase)))
                continue;
            var aplicada = await db.PlantillasAplicadas.FirstOrDefaultAsync(p => p.PlantillaId == plantilla.Id);
            if (aplicada is null || aplicada.Version < plantilla.Version)
                await AplicadorPlantilla.AplicarAsync(plantilla, db, settingsDirectory);
        }
    }
}
