using System;

namespace Albatross.Platform;

/// <summary>One remembered holder of a controller key.</summary>
public sealed class TrustedController
{
    public string Id { get; set; } = "";
    /// <summary>
    /// The controller key that this entry remembers.
    /// </summary>
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Stored in UTC. LastUsed remains null until the entry is first used.
    /// </summary>
    public DateTime Added { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsed { get; set; }
}
