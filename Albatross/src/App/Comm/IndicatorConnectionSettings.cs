using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text.Json;
using Albatross.Comm.Models;
using Albatross.Comm.Transport;

namespace Albatross.App.Comm;

//------------------------------------------------------------
/// <summary>Connection settings of the indicator. Parameters specific to this indicator model.</summary>
public sealed record IndicatorConnectionSettings(string PortName = "COM1",
	int BaudRate = 9600,
	bool UseDelimitedFraming = false,
	int FixedFrameLength = 16,
	string EndSequence = "CR",
	int GrossStart = 0,
	int GrossLength = 6,
	string? DecimalPointChar = null,
	int ImpliedDecimalDigits = 2,
	int DataBits = 8,
	string Parity = "None",
	int StopBits = 1,
	/// <summary>Delimited framing only: the byte each frame begins with (""/STX/SOH/:).</summary>
	string? StartByte = null,
	/// <summary>The preset this configuration was made from.</summary>
	string? PresetId = null,
	/// <summary>Column of the status byte in the frame. Set → stability is read from the frame.</summary>
	int? StatusPosition = null,
	/// <summary>Status characters that mean the weight is moving.</summary>
	string? StatusMotionChars = null,
	/// <summary>Bit index (0-7) on the status byte; pairs with <see cref="StatusBitMeansStable"/>.</summary>
	int? StatusBit = null,
	/// <summary>True: a set bit means stable; false: a set bit means moving.</summary>
	bool StatusBitMeansStable = false) {
	//Options offered for the start byte.
	public static IReadOnlyList<string> StartByteOptions { get; } = ["", "STX", "SOH", ":"];

	//Turns the serial "Inicio" label into its marker byte (null = the scale doesn't prefix lines).
	public static byte? ResolveStartByte(string? key) => key switch {
		"STX" => 0x02,
		"SOH" => 0x01,
		":" => (byte)':',
		_ => null
	};

	/// <summary>Stability of a decoded frame, read straight from the status byte at <see cref="StatusPosition"/>:
	/// either bit <see cref="StatusBit"/> (polarity per <see cref="StatusBitMeansStable"/>) or, failing that, whether
	/// the byte is one of <see cref="StatusMotionChars"/>. Returns Unknown when neither rule applies — never guess.</summary>
	public StabilityState EvaluateStability(ReadOnlySpan<byte> frame) {
		// A missing, negative or out-of-range column yields Unknown, e.g. column 20 in a 16-byte
		// frame, rather than an index exception.
		if (this.StatusPosition is not int pos || pos < 0 || pos >= frame.Length) return StabilityState.Unknown;
		byte status = frame[pos];
		// The bit rule wins over motion characters when both are set. Example: status 0x20, bit 5,
		// StatusBitMeansStable true → bit set → Stable; with false → Moving.
		if (this.StatusBit is int bit && bit is >= 0 and <= 7) //generic: one bit on the status byte — polarity set per protocol
			return ((status & (1 << bit)) != 0) == this.StatusBitMeansStable ? StabilityState.Stable : StabilityState.Moving;
		// A status bit outside 0-7 falls through to this rule instead of failing.
		if (!string.IsNullOrEmpty(this.StatusMotionChars)) //status character: the listed ones mean moving
			return this.StatusMotionChars.Contains((char)status) ? StabilityState.Moving : StabilityState.Stable;
		// Neither rule configured: stability is left undecided.
		return StabilityState.Unknown;
	}

	//Factory defaults (mirrors the in-line initializers): COM1 9600 8-N-1.
	public static IndicatorConnectionSettings Default { get; } = new();

	//Serial parameters of these settings, turned into transport options.
	public SerialPortOptions ToSerialPortOptions() => new() {
		PortName = this.PortName,
		BaudRate = this.BaudRate,
		DataBits = this.DataBits,
		Parity = Enum.TryParse(this.Parity, true, out System.IO.Ports.Parity parity) ? parity : System.IO.Ports.Parity.None,
		StopBits = this.StopBits == 2 ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One
	};
}

//------------------------------------------------------------
/// <summary>Load/save of the indicator connection settings as a JSON file in the executable folder.</summary>
public static class IndicatorConnectionSettingsStore {
	/// <summary>
	/// The file name is fixed; only the folder varies, so one settings file per install folder.
	/// </summary>
	private static string PathFor(string baseDirectory) => Path.Combine(baseDirectory, "indicator.json");

	/// <summary>Loads the settings; factory defaults when the file doesn't exist or is corrupt.</summary>
	public static IndicatorConnectionSettings Load(string baseDirectory) {
		string path = PathFor(baseDirectory);
		// A missing file is the normal first-run case, not an error.
		if (!File.Exists(path)) return IndicatorConnectionSettings.Default;
		try {
			// Deserializing the literal "null" returns null, which also falls back to the
			// defaults; properties missing from the JSON take the record's parameter defaults.
			return JsonSerializer.Deserialize<IndicatorConnectionSettings>(File.ReadAllText(path))
				?? IndicatorConnectionSettings.Default;
		} catch (JsonException) {
			// Only JsonException is caught; I/O errors such as a locked or unreadable file still
			// propagate to the caller.
			return IndicatorConnectionSettings.Default; //corrupt file → don't crash, use the defaults
		}
	}

	/// <summary>Persists the settings.</summary>
	public static void Save(string baseDirectory, IndicatorConnectionSettings settings) {
		// Overwrites the whole file; indented output keeps it editable by hand.
		File.WriteAllText(PathFor(baseDirectory), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
	}
}
