namespace Albatross.Comm.Framing;

/// <summary>Position of a field in a frame, counted from the frame's first byte (the start byte
/// when there is one).</summary>
public readonly record struct FrameField(int Start, int Length);

/// <summary>Where a frame carries the weight and how it writes it.</summary>
public sealed class IndicatorFrameProfile {
	public string Name { get; init; } = "";
	/// <summary>The ASCII field with the weight: spaces as padding, optional leading sign.</summary>
	public FrameField Gross { get; init; }
	/// <summary>The decimal separator the indicator writes; null when it writes none.</summary>
	public char? DecimalPointChar { get; init; }
	/// <summary>Decimal digits implied when the field has no decimal separator.</summary>
	public int ImpliedDecimalDigits { get; init; }
}
