namespace Albatross.Core.Licensing;

/// <summary>
/// Gestión remota del catálogo de versiones en el servidor de actualizaciones:
/// listar, publicar, retirar una versión y ajustar su despliegue gradual.
/// </summary>
public sealed record OnlineVersionDto(
    string Version,
    string Canal,
    DateOnly Publicada,
    string Sha256,
    long TamanoBytes,
    string? VersionMinima,
    string? Notas,
    bool Obligatoria,
    bool Retirada,
    int PorcentajeDespliegue,
    DateTimeOffset CreadoEn);

/// <summary>
/// Admin routes are relative, so they resolve against whatever base address the HTTP client is
/// given.
/// </summary>
public static class OnlineVersions
{
    public const string RutaVersiones = "api/admin/versiones";

    /// <summary>
    /// The version is escaped as a single path segment, so a slash or space in it cannot change the
    /// route.
    /// </summary>
    public static string RutaRetirar(string version) => $"api/admin/versiones/{Uri.EscapeDataString(version)}/retirar";

    public static string RutaDespliegue(string version) => $"api/admin/versiones/{Uri.EscapeDataString(version)}/despliegue";
}
