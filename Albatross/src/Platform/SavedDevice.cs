/*
 * Stored description of a host connected to before: Added defaults to creation time in UTC, while
 * LastUsed and the optional strings stay null until set.
 */
using System;

namespace Albatross.Platform;

/// <summary>A host this controller has connected to before.</summary>
public sealed class SavedDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime Added { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsed { get; set; }
    public string? Platform { get; set; }
    public string? Access { get; set; }
    public string? Group { get; set; }
}
