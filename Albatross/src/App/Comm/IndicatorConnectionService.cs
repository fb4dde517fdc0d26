using System;
using System.Threading;
using System.Threading.Tasks;
using Albatross.Comm.Decoding;
using Albatross.Comm.Framing;
using Albatross.Comm.Models;
using Albatross.Comm.Transport;

namespace Albatross.App.Comm;

//------------------------------------------------------------------------------
/// <summary>Lifecycle of the weight indicator connection: opens the serial port, feeds its
/// bytes through the right frame assembler, decodes each frame with the active profile.</summary>
public sealed class IndicatorConnectionService : IAsyncDisposable {
	private readonly Func<SerialPortOptions, ITransport> _transportFactory;
	private ITransport? _transport;
	private IFrameAssembler? _assembler;
	private IndicatorFrameProfile? _profile;
	private IndicatorConnectionSettings? _settings;

	/// <param name="transportFactory">Builds the transport each connect; a seam for tests (where a real
	/// port can't be opened). Defaults to a real <see cref="SerialPortTransport"/>.</param>
	public IndicatorConnectionService(Func<SerialPortOptions, ITransport>? transportFactory = null)
		=> this._transportFactory = transportFactory ?? (options => new SerialPortTransport(options));

	/// <summary>Whether the serial port is currently open.</summary>
	public bool IsConnected => this._transport?.IsOpen == true;

	/// <summary>Raised for each decoded frame (gross weight + decoder metadata).</summary>
	public event EventHandler<WeightReading>? ReadingReceived;
	/// <summary>Raised when the transport or the decoding reports an error.</summary>
	public event EventHandler<Exception>? ErrorOccurred;

	//--------------------------------------------------------------------------
	/// <summary>Opens the port with the given settings and starts decoding frames.</summary>
	public async Task ConnectAsync(IndicatorConnectionSettings settings, CancellationToken cancellationToken = default) {
		// Tears down any previous connection first, so a reconnect never leaves a second port open
		// or an old assembler still raising frames into this service.
		await this.DisconnectAsync();

		// Profile and settings are replaced together before the port opens; the frame handler
		// reads both, and a frame decoded against mismatched ones would misplace the gross field
		// or the status byte.
		this._profile = BuildProfile(settings);
		this._settings = settings;

		//Pick the framer: delimited framing looks for the end sequence (and the optional start byte);
		//otherwise frames have a fixed length.
		IFrameAssembler assembler = !settings.UseDelimitedFraming
			? new FixedLengthFrameAssembler(settings.FixedFrameLength)
			: new DelimitedFrameAssembler(ResolveEndSequence(settings.EndSequence), IndicatorConnectionSettings.ResolveStartByte(settings.StartByte), 256);
		// Hooked before the transport exists so the very first bytes received already reach the
		// decoder.
		assembler.FrameCompleted += this.OnFrameCompleted;
		this._assembler = assembler;

		ITransport transport = this._transportFactory(settings.ToSerialPortOptions());
		// Captures the local assembler rather than the field, so bytes from this transport always
		// go to the assembler built for it.
		transport.DataReceived += (_, data) => assembler.Feed(data);
		transport.TransportError += (_, ex) => this.ErrorOccurred?.Invoke(this, ex);

		await transport.OpenAsync(cancellationToken);
		// Stored only after a successful open; if OpenAsync throws, IsConnected stays false and
		// the created transport is not kept.
		this._transport = transport;
	}

	//--------------------------------------------------------------------------
	/// <summary>Closes the port and stops decoding.</summary>
	public async Task DisconnectAsync() {
		if (this._assembler != null) {
			// Unhooking stops frames still buffered in the old assembler from reaching
			// OnFrameCompleted after disconnect.
			this._assembler.FrameCompleted -= this.OnFrameCompleted;
			this._assembler = null;
		}
		if (this._transport != null) {
			await this._transport.DisposeAsync();
			this._transport = null;
		}
		// A null profile makes any late frame a no-op. The settings are kept; they are replaced on
		// the next connect.
		this._profile = null;
	}

	//--------------------------------------------------------------------------
	private void OnFrameCompleted(object? sender, ReadOnlyMemory<byte> frame) {
		// Null between DisconnectAsync and the next ConnectAsync.
		if (this._profile == null) return;
		try {
			WeightReading reading = FrameDecoder.Decode(frame, this._profile);
			// When a status column is configured, the frame's own status byte overrides whatever
			// stability the decoder set, even if it comes back Unknown.
			if (this._settings?.StatusPosition != null) reading = reading with { Stability = this._settings.EvaluateStability(frame.Span) }; //the frame-bit decides stability
			this.ReadingReceived?.Invoke(this, reading);
		} catch (Exception ex) {
			// Decoding errors are swallowed here so one malformed frame never tears down the
			// connection; subscribers see it through ErrorOccurred.
			this.ErrorOccurred?.Invoke(this, ex); //bad frame → report, keep the connection
		}
	}

	/// <summary>
	/// Only the first character of DecimalPointChar is used; null or empty means no decimal point
	/// character in the frame.
	/// </summary>
	private static IndicatorFrameProfile BuildProfile(IndicatorConnectionSettings settings)
		=> new() {
			Name = "configurado",
			Gross = new FrameField(settings.GrossStart, settings.GrossLength),
			DecimalPointChar = string.IsNullOrEmpty(settings.DecimalPointChar) ? null : settings.DecimalPointChar[0],
			ImpliedDecimalDigits = settings.ImpliedDecimalDigits
		};

	//Turns the settings' end-sequence key into the marker bytes.
	private static byte[] ResolveEndSequence(string key) => key switch {
		"LF" => [0x0A],
		"CRLF" => [0x0D, 0x0A],
		"ETX" => [0x03],
		_ => [0x0D]
	};

	public async ValueTask DisposeAsync() => await this.DisconnectAsync();
}
