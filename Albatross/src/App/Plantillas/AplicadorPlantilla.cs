using System.IO;
using Albatross.App.Printing;
using Albatross.Core.Licensing;
using Albatross.Core.Pesaje;
using Albatross.Data;
using Microsoft.EntityFrameworkCore;

namespace Albatross.App.Plantillas;

/// <summary>Lo que dejó la aplicación de una plantilla, para mostrar en pantalla.</summary>
public sealed record ResultadoPlantilla(string Resumen);

/// <summary>
/// Aplica una plantilla: escribe sus textos en la carpeta de plantillas de ticket y deja constancia en
/// <see cref="PesajeDbContext.PlantillasAplicadas"/> (una fila por plantilla).
/// </summary>
public static class AplicadorPlantilla
{
    public static async Task<ResultadoPlantilla> AplicarAsync(Plantilla plantilla, PesajeDbContext db, string settingsDirectory)
    {
        var ahora = DateTimeOffset.Now;
        var carpeta = Path.Combine(settingsDirectory, TicketDocuments.TemplatesFolder);
        Directory.CreateDirectory(carpeta);
        foreach (var (archivo, texto) in plantilla.Textos)
        {
            // Como al guardar en el diseñador: el texto anterior queda en respaldo-plantillas.
            var path = Path.Combine(carpeta, archivo);
            if (File.Exists(path))
            {
                var respaldo = Directory.CreateDirectory(Path.Combine(carpeta, "respaldo-plantillas")).FullName;
                File.Copy(path, Path.Combine(respaldo, $"{Path.GetFileNameWithoutExtension(archivo)}-{ahora:yyyyMMdd-HHmmss}{Path.GetExtension(archivo)}"), overwrite: true);
            }
            await File.WriteAllTextAsync(path, texto);
        }
        var previa = await db.PlantillasAplicadas.FirstOrDefaultAsync(p => p.PlantillaId == plantilla.Id);
        var resumen = previa is null
            ? $"Versión {plantilla.Version} registrada."
            : $"Versión {plantilla.Version} registrada (antes v{previa.Version}).";
        if (plantilla.Textos.Count > 0)
            resumen += $" Archivos instalados: {string.Join(", ", plantilla.Textos.Keys)}.";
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
