namespace Albatross.Core;

/// <summary>
/// Le code saisi est incorrect.
/// </summary>
public sealed class BadCodeException : Exception
{
    /// <summary>
    /// No constructor takes a message; the text always comes from Loc.L.
    /// </summary>
    public BadCodeException() : base(Loc.L("Code incorrect.")) { }
}
