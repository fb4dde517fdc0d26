using System.Diagnostics;
using Albatross.Comm.Transport;

namespace Albatross.Tests.Comm;

/// <summary>The scale is a device: socat's pseudo-terminal pair stands in for the cable, the test
/// writes the indicator's bytes into one end and the transport opens the other.</summary>
public class SerialPortTransportTests {
	[Fact]
	public async Task DeliversTheBytesWrittenAtTheOtherEndOfAPty() {
		DirectoryInfo dir = Directory.CreateTempSubdirectory("albatross-pty");
		string port = Path.Combine(dir.FullName, "port"), scale = Path.Combine(dir.FullName, "scale");
		using Process socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={scale}");
		try {
			for (int i = 0; i < 100 && !(File.Exists(port) && File.Exists(scale)); i++) await Task.Delay(50);

			await using var transport = new SerialPortTransport(new SerialPortOptions { PortName = port, BaudRate = 9600 });
			var received = new List<byte>();
			var done = new TaskCompletionSource();
			byte[] frame = "\u00021    1250000000\r"u8.ToArray();
			transport.DataReceived += (_, data) => {
				lock (received) {
					received.AddRange(data.ToArray());
					if (received.Count >= frame.Length) done.TrySetResult();
				}
			};
			await transport.OpenAsync();
			Assert.True(transport.IsOpen);

			using (var device = new FileStream(scale, FileMode.Open, FileAccess.Write)) device.Write(frame);
			await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
			Assert.Equal(frame, received);
		} finally {
			socat.Kill();
			dir.Delete(true);
		}
	}
}
