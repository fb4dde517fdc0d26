using System.Text;
using Albatross.App.Comm;
using Albatross.Comm.Models;
using Albatross.Comm.Transport;

namespace Albatross.Tests.Comm;

/// <summary>The connection service as the connection screen sets it up: settings made from a preset,
/// the transport from the service's factory, each frame raised as a reading.</summary>
public class IndicatorConnectionServiceTests {
	[Fact]
	public async Task PresetSettings_ReadingsCarryTheWeight_AndTheStatusBytesStability() {
		var settings = IndicatorPresets.Find("toledo-continuo")!.ApplyTo(IndicatorConnectionSettings.Default with { PortName = "COM3" });
		var indicador = new Indicador();
		SerialPortOptions? opciones = null;
		await using var servicio = new IndicatorConnectionService(o => { opciones = o; return indicador; });
		var lecturas = new List<WeightReading>();
		servicio.ReadingReceived += (_, r) => lecturas.Add(r);

		await servicio.ConnectAsync(settings);
		// STX SWA SWB SWC + weight(6) + tare(6) + CR; bit 3 of SWB ('(' = 0x28) means in motion.
		indicador.Enviar("\x02" + "1( " + "  1250000000\r\x02" + "1  " + "  1260000000\r");

		Assert.True(servicio.IsConnected);
		Assert.Equal(("COM3", 9600), (opciones!.PortName, opciones.BaudRate));
		Assert.Equal([(1250m, StabilityState.Moving), (1260m, StabilityState.Stable)], lecturas.Select(r => (r.Gross, r.Stability)));
	}

	/// <summary>The indicator's end of the serial line.</summary>
	private sealed class Indicador : ITransport {
		public bool IsOpen { get; private set; }
		public event EventHandler<ReadOnlyMemory<byte>>? DataReceived;
		public event EventHandler<Exception>? TransportError { add { } remove { } }

		public Task OpenAsync(CancellationToken cancellationToken = default) {
			this.IsOpen = true;
			return Task.CompletedTask;
		}

		public void Enviar(string datos) => this.DataReceived?.Invoke(this, Encoding.Latin1.GetBytes(datos));

		public ValueTask DisposeAsync() {
			this.IsOpen = false;
			return ValueTask.CompletedTask;
		}
	}
}
