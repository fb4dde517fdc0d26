namespace Albatross.Core.Licensing;

/// <summary>
/// Contrato HTTP de «la caja habla con el servidor». Compartido por ambos lados para que no diverjan.
/// </summary>
public static class OnlineActivation
{
    /// <summary>
    /// Both the box and the server read this constant, so the route is defined only here.
    /// </summary>
    public const string RutaActivar = "api/activar";
}
