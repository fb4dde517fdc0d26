using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.Core;

/// <summary>Rectangle normalisé [0,1] — partage (⊂) ou conduite (π) par sous-région de l'hôte.</summary>
public readonly record struct RegionRect(double X, double Y, double Width, double Height)
{
	/// <summary>
	/// Covers the whole host surface, with the origin at zero and a width and height of one in
	/// normalised units.
	/// </summary>
	public static readonly RegionRect Full = new(0, 0, 1, 1);
}

/// <summary>Un événement de saisie relayé entre les pairs.</summary>
public sealed record InputEvent
{
	public static class Kinds
	{
		public const string Move = "move", Down = "down", Up = "up", Scroll = "scroll", Key = "key", Reset = "reset";
	}

	public string Kind { get; init; } = "";
	/// <summary>
	/// Fields that do not apply to a kind stay null and are left out of the encoded message.
	/// </summary>
	public double? X { get; init; }
	public double? Y { get; init; }
	public int? Button { get; init; }
	public int? Clicks { get; init; }
	public double? Dx { get; init; }
	public double? Dy { get; init; }
	public ushort? KeyCode { get; init; }
	public bool? Pressed { get; init; }
	public ulong? Flags { get; init; }
}
