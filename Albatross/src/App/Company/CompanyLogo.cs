using System.IO;
using System.Windows.Media.Imaging;

namespace Albatross.App.Company;

/// <summary>
/// Logo de la empresa: se guarda en la carpeta de configuración del escritorio (el mismo lugar que
/// el resto de los JSON editables) y el nombre queda en <c>CompanyInfo.LogoFile</c>.
/// Se reemplaza, no se acumula.
/// </summary>
public static class CompanyLogo
{
    /// <summary>Nombre sin extensión del archivo guardado.</summary>
    public const string BaseName = "logo-empresa";

    /// <summary>Tamaño máximo del archivo de origen (5 MB).</summary>
    public const long MaxBytes = 5 * 1024 * 1024;

    public const string DialogFilter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";

    public static readonly string[] Extensions =
    [
        ".png", ".jpg", ".jpeg", ".bmp",
    ];

    /// <summary>La ruta absoluta del logo instalado, o null si todavía no hay uno.</summary>
    public static string? FullPath(string settingsDirectory, Core.Tickets.CompanyInfo info)
    {
        // With no LogoFile set, the method returns null without touching the disk.
        if (string.IsNullOrWhiteSpace(info.LogoFile)) return null;
        // GetFileName drops any directory part of the stored name, so the logo is always looked up
        // inside the settings folder.
        var path = Path.Combine(settingsDirectory, Path.GetFileName(info.LogoFile));
        return File.Exists(path) ? path : null;
    }

    /// <summary>Mensaje de error si el archivo no sirve, o null si pasa todos los chequeos.</summary>
    public static string? Validate(string sourcePath)
    {
        try
        {
            var info = new FileInfo(sourcePath);
            if (!info.Exists) return "No se encontró el archivo.";
            // Extensions are compared in lower case, so ".PNG" is accepted as well.
            if (Array.IndexOf(Extensions, info.Extension.ToLowerInvariant()) < 0)
                return "El logo tiene que ser una imagen PNG, JPG o BMP.";
            // The limit applies to the source file on disk, not to the PNG written later.
            if (info.Length > MaxBytes)
                return "La imagen es muy pesada (más de 5 MB). Usá una versión más liviana del logo.";
            // Turned into InvalidDataException so that an image that decodes to zero width gets
            // the same message as one that cannot be opened.
            if (LoadPreview(sourcePath) is null) throw new InvalidDataException();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or NotSupportedException or ArgumentException or FormatException)
        {
            return "No se pudo abrir la imagen. Probá con otro archivo (PNG o JPG).";
        }
    }

    /// <summary>
    /// Guarda el logo como PNG (convirtiendo si el archivo que eligió el operador es JPG/BMP) y borra
    /// cualquier logo viejo. Devuelve el nombre del archivo instalado.
    /// </summary>
    public static string Install(string settingsDirectory, string sourcePath)
    {
        Directory.CreateDirectory(settingsDirectory);
        // The logo is always saved under one fixed PNG name, whatever format the source had.
        var fileName = BaseName + ".png";
        var destination = Path.Combine(settingsDirectory, fileName);

        // The image is decoded again instead of copying the source file, so a JPG or BMP is
        // re-encoded as real PNG content.
        var frame = LoadPreview(sourcePath) ?? throw new InvalidDataException("No se pudo abrir la imagen del logo.");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        // The new file is written before the old ones are removed, so a failure while encoding
        // never leaves the app without a logo.
        using (var stream = File.Create(destination)) encoder.Save(stream);

        // Keeps the new PNG and deletes the .jpg/.bmp variants of the fixed name.
        RemoveOthers(settingsDirectory, fileName);
        return fileName;
    }

    /// <summary>
    /// With no file to keep, every variant of the fixed name is deleted.
    /// </summary>
    public static void Remove(string settingsDirectory) => RemoveOthers(settingsDirectory, keep: null);

    /// <summary>
    /// Carga la imagen para el ticket. BitmapCacheOption.OnLoad deja el archivo libre después de
    /// instalarlo / reemplazarlo. WPF decodifica según el contenido, no según la extensión.
    /// </summary>
    public static BitmapImage? LoadPreview(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file now and releases it, so the logo can later be overwritten or
        // deleted.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Skips WPF's cache keyed by URI; otherwise a replaced logo at the same path could still
        // show the old image.
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.UriSource = new Uri(Path.GetFullPath(path));
        bitmap.EndInit();
        // A frozen bitmap can be shared across threads and cannot be changed.
        bitmap.Freeze();

        return bitmap.PixelWidth > 0 ? bitmap : null;
    }

    /// <summary>
    /// Borra todos los logos que encuentra con el nombre fijo conocido (.png, .jpg o .bmp), salvo
    /// el indicado en <paramref name="keep"/>.
    /// </summary>
    private static void RemoveOthers(string settingsDirectory, string? keep)
    {
        // ".jpeg" is not in this list, so only these three extensions are ever deleted.
        foreach (var ext in new[] { ".png", ".jpg", ".bmp" })
        {
            var candidate = BaseName + ext;
            if (string.Equals(candidate, keep, StringComparison.OrdinalIgnoreCase)) continue;
            var path = Path.Combine(settingsDirectory, candidate);
            if (!File.Exists(path)) continue;
            try { File.Delete(path); }
            catch (IOException) { /* archivo en uso, no pasa nada */ }
        }
    }
}
