namespace Albatross.Core;

/// <summary>
/// L'autre appareil a envoyé une réponse inattendue.
/// </summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// No constructor takes a message; the text always comes from Loc.L.
    /// </summary>
    public ProtocolException() : base(Loc.L("Réponse inattendue de l'autre appareil.")) { }
}
