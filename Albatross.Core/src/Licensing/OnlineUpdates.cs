namespace Albatross.Core.Licensing;

/// <summary>
/// Resultado de la petición que consulta la última versión disponible.
/// </summary>
public sealed record VersionManifest(
    string Version,
    string Canal,
    DateOnly Publicada,
    string Url,
    string Sha256,
    long TamanoBytes,
    string? VersionMinima,
    string? Notas,
    bool Obligatoria);

/// <summary>
/// These are relative routes shared by client and server, and renaming one breaks the other side.
/// </summary>
public static class OnlineUpdates
{
    public const string RutaVersion = "api/version";
    public const string RutaPaquete = "api/version/paquete";
    public const string RutaArchivos = "api/version/archivos";
    public const string RutaArchivo = "api/version/archivo";
}
