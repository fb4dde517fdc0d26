using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Albatross.Comm.Framing;
using Albatross.Comm.Models;

namespace Albatross.Comm.Decoding;

//------------------------------------------------------------------------------
/// <summary>Reads the weight out of a frame according to an <see cref="IndicatorFrameProfile"/>.</summary>
public static class FrameDecoder {
	/// <summary>Decodes the gross weight, in kg. The frame carries no tare, so Tare is 0 and Net
	/// equals Gross; stability is Unknown (the caller reads it from the status byte).</summary>
	/// <exception cref="FormatException">The field lies outside the frame, is blank, or holds
	/// anything but digits, a leading sign and the profile's decimal separator before the unit's letters.</exception>
	public static WeightReading Decode(ReadOnlyMemory<byte> frame, IndicatorFrameProfile profile) {
		FrameField field = profile.Gross;
		if (field.Start < 0 || field.Length <= 0 || field.Start + field.Length > frame.Length)
			throw new FormatException($"La trama de {frame.Length} bytes no contiene el peso (posición {field.Start}, largo {field.Length}).");
		string text = Encoding.ASCII.GetString(frame.Span.Slice(field.Start, field.Length)).Replace(" ", "");
		text = Regex.Replace(text, @"\p{L}+$", ""); // the number ends where the unit letter begins

		// Strict: a separator other than the profile's one (e.g. ',' for '.') fails.
		NumberFormatInfo format = new() { NumberDecimalSeparator = profile.DecimalPointChar?.ToString() ?? "." };
		NumberStyles styles = NumberStyles.AllowLeadingSign | (profile.DecimalPointChar is null ? NumberStyles.None : NumberStyles.AllowDecimalPoint);
		if (!decimal.TryParse(text, styles, format, out decimal gross))
			throw new FormatException($"Peso no válido en la trama: \"{text}\".");
		if (profile.DecimalPointChar is not char point || !text.Contains(point))
			for (int i = 0; i < profile.ImpliedDecimalDigits; i++) gross /= 10;

		return new WeightReading(gross, 0m, gross, "kg", StabilityState.Unknown, DateTimeOffset.Now);
	}
}
