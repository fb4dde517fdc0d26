namespace Albatross.Core.Licensing;

/// <summary>
/// Contrato HTTP para registrar errores desde la caja al servidor.
/// </summary>
public static class OnlineErrors
{
    /// <summary>
    /// This route is relative and shared, and changing it must be done on both sides at once.
    /// </summary>
    public const string RutaErrores = "api/errores";
}
