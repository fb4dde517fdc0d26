using System.IO.Ports;

namespace Albatross.Comm.Transport;

/// <summary>Serial line parameters of the indicator.</summary>
public sealed class SerialPortOptions {
	/// <summary>
	/// The defaults describe a 9600-baud 8N1 line on the first serial port.
	/// </summary>
	public string PortName { get; init; } = "COM1";
	public int BaudRate { get; init; } = 9600;
	public int DataBits { get; init; } = 8;
	public Parity Parity { get; init; } = Parity.None;
	public StopBits StopBits { get; init; } = StopBits.One;
}
