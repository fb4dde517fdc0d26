using Albatross.App.Licensing;
using Albatross.App.Telemetry;
using Albatross.App.Updates;
using Albatross.App.ViewModels;
using Albatross.Data;
using Albatross.Logging;

namespace Albatross.App;

/// <summary>
/// The weighing program's start without WPF: the settings folder, then (after the Application
/// class has hooked the error log and the fonts) the licence, the updates, the database, the error
/// sender and the root view model, in that order. Disposing it closes the serial port and stops
/// the sender.
/// </summary>
public sealed class PesajeStart : IAsyncDisposable
{
	private readonly EnviadorErrores _enviador;

	private PesajeStart(MainWindowViewModel mainWindow, EnviadorErrores enviador)
	{
		MainWindow = mainWindow;
		_enviador = enviador;
	}

	public MainWindowViewModel MainWindow { get; }

	/// <summary>
	/// %AppData%\MirerelPesaje, outside the install folder because the updater replaces that
	/// folder whole; the trial slots use the same name under LocalAppData and ProgramData, so the
	/// app folder's slot stays a separate one.
	/// </summary>
	public static string CarpetaPredeterminada() =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MirerelPesaje");

	/// <summary>Creates the settings folder when missing and returns it.</summary>
	public static string PrepararCarpeta(string carpeta)
	{
		Directory.CreateDirectory(carpeta);
		return carpeta;
	}

	/// <summary>
	/// Builds the services on the settings folder and the root view model, which decides between
	/// the login and the installer's direct administrator entry.
	/// </summary>
	public static PesajeStart Iniciar(string settingsDirectory, IErrorLog errorLog, Action<Action> invokeOnUiThread)
	{
		var license = new LicenseService(new WmiMachineFingerprint(), settingsDirectory, EmbeddedLicenseKey.PublicKeyBase64, errorLog: errorLog);
		var updates = new ServicioActualizaciones(() => license.CodigoEquipo, () => license.UrlServidor(), settingsDirectory, errorLog: errorLog);
		var createDbContext = PesajeDatabase.Open(settingsDirectory);
		// The sender only runs when the user turned error reports on (LogsView); off by default.
		var enviador = new EnviadorErrores(errorLog, () => license.CodigoEquipo, () => license.UrlServidor(), settingsDirectory,
			habilitado: new ConfiguracionTelemetria(settingsDirectory).EnvioHabilitado);
		enviador.Iniciar();
		var mainWindow = new MainWindowViewModel(createDbContext, settingsDirectory, invokeOnUiThread, errorLog, license, updates);
		return new PesajeStart(mainWindow, enviador);
	}

	public async ValueTask DisposeAsync()
	{
		// The shell disposes the weighing screen, which releases the serial port.
		if (MainWindow.CurrentViewModel is MainShellViewModel shell)
			await shell.DisposeAsync();
		_enviador.Dispose();
	}
}
