namespace Albatross.Core;

/// <summary>
/// Clipboard access for peer sharing.
/// </summary>
public interface IClipboardAccess {
	/// <summary>Whole text on the clipboard, or null if none.</summary>
	string? GetText();
	/// <summary>Replaces the clipboard with the given whole text.</summary>
	void SetText(string text);
	/// <summary>Watch point: changes whenever the clipboard changes.</summary>
	uint Sequence { get; }
}
