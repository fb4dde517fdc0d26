using System.IO.Ports;

namespace Albatross.Comm.Transport;

//------------------------------------------------------------------------------
/// <summary><see cref="ITransport"/> over a serial port (System.IO.Ports). Each transport opens its
/// port once; to reconnect, dispose it and build a new one.</summary>
public sealed class SerialPortTransport : ITransport {
	private readonly SerialPort _port;

	public SerialPortTransport(SerialPortOptions options) {
		this._port = new SerialPort(options.PortName, options.BaudRate, options.Parity, options.DataBits, options.StopBits);
		this._port.DataReceived += this.OnPortDataReceived;
		this._port.ErrorReceived += this.OnPortErrorReceived;
	}

	public bool IsOpen => this._port.IsOpen;

	public event EventHandler<ReadOnlyMemory<byte>>? DataReceived;
	public event EventHandler<Exception>? TransportError;

	//--------------------------------------------------------------------------
	/// <summary>Opens the port off the calling thread. A failed open disposes the port: callers
	/// don't keep a transport whose open threw, so nobody else would release it.</summary>
	public async Task OpenAsync(CancellationToken cancellationToken = default) {
		try {
			await Task.Run(this._port.Open, cancellationToken);
		} catch {
			await this.DisposeAsync();
			throw;
		}
	}

	//--------------------------------------------------------------------------
	private void OnPortDataReceived(object sender, SerialDataReceivedEventArgs e) {
		try {
			byte[] buffer = new byte[this._port.BytesToRead];
			if (buffer.Length == 0) return;
			int read = this._port.Read(buffer, 0, buffer.Length);
			this.DataReceived?.Invoke(this, buffer.AsMemory(0, read));
		} catch (Exception ex) {
			this.TransportError?.Invoke(this, ex);
		}
	}

	private void OnPortErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		=> this.TransportError?.Invoke(this, new IOException($"Error del puerto serie {this._port.PortName}: {e.EventType}"));

	//--------------------------------------------------------------------------
	/// <summary>Unhooks the port events, then closes and releases the port off the calling thread
	/// (a close can wait for a data handler still running).</summary>
	public async ValueTask DisposeAsync() {
		this._port.DataReceived -= this.OnPortDataReceived;
		this._port.ErrorReceived -= this.OnPortErrorReceived;
		await Task.Run(this._port.Dispose);
	}
}
