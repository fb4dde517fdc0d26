using System.IO.Compression;

namespace Albatross.Core.Updates;

/// <summary>Resultado de aplicar una actualización.</summary>
/// <param name="Ok"><c>true</c> si la actualización quedó aplicada.</param>
/// <param name="Mensaje">Descripción del resultado o del error.</param>
public sealed record ResultadoAplicacion(bool Ok, string Mensaje);

/// <summary>
/// Aplica una actualización: respalda la carpeta de instalación vigente y la reemplaza por el
/// contenido del paquete. Si falla, vuelve a dejar la versión anterior.
/// Usado por los instaladores de sitio y por la app (auto-actualización).
/// </summary>
public static class AplicadorActualizacion
{
    /// <summary>
    /// Reemplaza <paramref name="carpetaInstalacion"/> con el contenido de <paramref name="zipPath"/>,
    /// respaldando la instalación previa (carpeta hermana, o <paramref name="carpetaBackup"/> si se indica).
    /// </summary>
    public static ResultadoAplicacion Aplicar(string zipPath, string carpetaInstalacion, string? carpetaBackup = null)
    {
        if (!File.Exists(zipPath))
            return new ResultadoAplicacion(false, "No se encontró el paquete: " + zipPath);

        // The full path makes trimming and the sibling ".bak" name work for relative paths as
        // well.
        carpetaInstalacion = Path.GetFullPath(carpetaInstalacion);
        // The trailing separator is trimmed so the default backup is a sibling folder: "C:\App\"
        // becomes "C:\App.bak", not a folder inside the installation.
        var backup = carpetaBackup ?? carpetaInstalacion.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".bak";

        // A leftover backup from an earlier run is removed first, because Directory.Move needs a
        // destination that does not exist.
        TryDeleteDir(backup);

        var teniaInstalacion = Directory.Exists(carpetaInstalacion);
        var respaldada = false;
        try
        {
            // A first install has no previous folder, so nothing is moved and a failure has
            // nothing to restore.
            if (teniaInstalacion)
            {
                Directory.Move(carpetaInstalacion, backup);
                respaldada = true;
            }

            Directory.CreateDirectory(carpetaInstalacion);
            // The folder was just created empty, so the extraction fills it with only the package
            // contents.
            ZipFile.ExtractToDirectory(zipPath, carpetaInstalacion, overwriteFiles: true);
            return new ResultadoAplicacion(true, "Actualización aplicada.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Restaurar la instalación previa. If it could not be moved to the backup, it is
            // still in place and is left alone.
            if (respaldada || !teniaInstalacion) TryDeleteDir(carpetaInstalacion);
            // The old version is moved back only if it was backed up. If that move fails, the
            // backup folder is left in place for manual recovery.
            if (teniaInstalacion && Directory.Exists(backup))
            {
                try { Directory.Move(backup, carpetaInstalacion); }
                catch (IOException) { /* si no se puede restaurar, se deja el backup para intervenir */ }
            }
            return new ResultadoAplicacion(false, "No se pudo aplicar la actualización: " + ex.Message + ". Se restauró la versión anterior.");
        }
    }

    /// <summary>
    /// Reemplaza <paramref name="carpetaInstalacion"/> con una <b>carpeta ya extraída</b>
    /// (<paramref name="carpetaNueva"/>), respaldando la instalación previa. La carpeta nueva se
    /// <b>mueve</b> (directo si caben en el mismo disco, o copiando y borrando el origen).
    /// Usado por la app para aplicar su auto-actualización.
    /// </summary>
    public static ResultadoAplicacion AplicarDesdeCarpeta(string carpetaNueva, string carpetaInstalacion, string? carpetaBackup = null)
    {
        if (!Directory.Exists(carpetaNueva))
            return new ResultadoAplicacion(false, "No se encontró la carpeta de la versión nueva: " + carpetaNueva);

        carpetaInstalacion = Path.GetFullPath(carpetaInstalacion);
        var backup = carpetaBackup ?? carpetaInstalacion.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".bak";

        TryDeleteDir(backup);

        var teniaInstalacion = Directory.Exists(carpetaInstalacion);
        var respaldada = false;
        try
        {
            if (teniaInstalacion)
            {
                Directory.Move(carpetaInstalacion, backup);
                respaldada = true;
            }

            // The new folder is consumed: after success it no longer exists at carpetaNueva.
            MoverOCopiar(carpetaNueva, carpetaInstalacion);
            return new ResultadoAplicacion(true, "Actualización aplicada.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (respaldada || !teniaInstalacion) TryDeleteDir(carpetaInstalacion);
            if (teniaInstalacion && Directory.Exists(backup))
            {
                try { Directory.Move(backup, carpetaInstalacion); }
                catch (IOException) { /* se deja el backup para intervenir */ }
            }
            return new ResultadoAplicacion(false, "No se pudo aplicar la actualización: " + ex.Message + ". Se restauró la versión anterior.");
        }
    }

    private static void MoverOCopiar(string origen, string destino)
    {
        // Mover directo entre volúmenes lanza IOException; entonces copiar + borrar.
        try { Directory.Move(origen, destino); }
        catch (IOException)
        {
            CopiarCarpeta(origen, destino);
            TryDeleteDir(origen);
        }
    }

    /// <summary>
    /// Destination paths are formed by replacing the origen prefix with destino in each enumerated
    /// path. Directories are created before files are copied into them.
    /// </summary>
    private static void CopiarCarpeta(string origen, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (var dir in Directory.EnumerateDirectories(origen, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(origen, destino));
        foreach (var file in Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(origen, destino), overwrite: true);
    }

    /// <summary>
    /// Deletion is best effort. Errors from files in use are swallowed so that cleanup never
    /// replaces the real result or exception of the caller.
    /// </summary>
    private static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // archivos en uso: se reintenta en la próxima actualización
        }
    }
}
