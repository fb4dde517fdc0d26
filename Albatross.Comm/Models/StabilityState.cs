namespace Albatross.Comm.Models;

public enum StabilityState
{
    /// <summary>
    /// Zero, so a default or unset value reads as not yet known.
    /// </summary>
    Unknown = 0,
    Stable,
    Moving
}
