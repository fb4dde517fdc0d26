/*
 * Defines one immutable chat entry, carrying its own id, UTC timestamp and optional file note.
 */
namespace Albatross.Core;

public sealed record ChatMessage(bool Mine, string Text)
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime Date { get; init; } = DateTime.UtcNow;
    public FileNote? File { get; init; }
}
