global using System;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.IO;
global using System.Linq;
global using System.Text;
global using System.Threading.Tasks;
global using Albatross.Core.Licensing;
global using Albatross.Logging;
using System.Net.Http;
using System.Security.Cryptography;

namespace Albatross.App.Updates;

/// <summary>
/// Aplica una actualización ya descargada y verificada.
/// </summary>
public static class LanzadorActualizacion
{
    /// <summary>Si hay un paquete descargado en <paramref name="carpetaDescargas"/>,
    /// lanza el ayudante de actualización. Devuelve true si se lanzó (la app debe terminar).</summary>
    public static bool Lanzar(string carpetaDescargas, IErrorLog errorLog)
    {
        try
        {
            // The install folder is both where the helper files are copied from and the
            // "--destino" passed to the helper; the relaunched exe is expected there too.
            var instalacion = AppContext.BaseDirectory;
            var paquete = Path.Combine(carpetaDescargas, "pendiente-nueva");
            var zip = Path.Combine(carpetaDescargas, "pendiente.zip");
            var manifiesto = Path.Combine(carpetaDescargas, "pendiente.manifiesto.json");
            var exe = Path.Combine(instalacion, "Albatross.exe");
            var log = Path.Combine(carpetaDescargas, "updater.log");

            // An existing staged folder wins over the zip: a differential package is preferred
            // whenever both are present.
            var esDiferencial = Directory.Exists(paquete);
            if (!esDiferencial && !File.Exists(zip))
            {
                errorLog.Log(LogSeverity.Error, "Actualizaciones",
                    "No hay paquete descargado para instalar.");
                return false;
            }

            // Copia el ayudante a una carpeta temporal: así AlbatrossUpdater.exe no queda
            // bloqueado dentro de la instalación y la app puede actualizar ese mismo archivo.
            var tempDir = Path.Combine(Path.GetTempPath(), "AlbatrossUpdater_" + Guid.NewGuid().ToString("N"));
            // Each launch gets its own GUID-named folder, so a leftover copy from an earlier run
            // never collides with this one.
            Directory.CreateDirectory(tempDir);
            foreach (var patron in Necesarios)
                foreach (var f in Directory.GetFiles(instalacion, patron))
                    File.Copy(f, Path.Combine(tempDir, Path.GetFileName(f)), overwrite: true);

            var ayudante = Path.Combine(tempDir, "AlbatrossUpdater.exe");
            // Checked after copying, since the wildcard pattern may have matched nothing in the
            // install folder.
            if (!File.Exists(ayudante))
            {
                errorLog.Log(LogSeverity.Error, "Actualizaciones",
                    "No se encontró AlbatrossUpdater.exe junto a la app.");
                return false;
            }

            // UseShellExecute=false lets ArgumentList quote each path separately, so paths with
            // spaces reach the helper intact.
            var psi = new ProcessStartInfo(ayudante) { UseShellExecute = false, WorkingDirectory = tempDir };
            if (esDiferencial)
            {
                psi.ArgumentList.Add("--carpeta");
                psi.ArgumentList.Add(paquete);
            }
            else
            {
                psi.ArgumentList.Add("--zip");
                psi.ArgumentList.Add(zip);
                // The signed manifest is written only beside a verified zip; a staged folder has none.
                psi.ArgumentList.Add("--manifiesto");
                psi.ArgumentList.Add(manifiesto);
            }
            psi.ArgumentList.Add("--destino");
            psi.ArgumentList.Add(instalacion);
            psi.ArgumentList.Add("--pid");
            // The helper gets this process id, and the caller is expected to exit once this
            // returns true.
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            psi.ArgumentList.Add("--relanzar");
            psi.ArgumentList.Add(exe);
            psi.ArgumentList.Add("--log");
            psi.ArgumentList.Add(log);

            // Success means only that the process started; the helper's own outcome is written to
            // updater.log.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            errorLog.LogException(LogSeverity.Error, "Actualizaciones", "No se pudo iniciar el ayudante de actualización", ex);
            return false;
        }
    }

    /// Archivos que el ayudante necesita para arrancar desde su carpeta temporal.
    private static readonly string[] Necesarios = ["AlbatrossUpdater.*", "Albatross.Core.dll", "Albatross.Comm.dll"];
}
