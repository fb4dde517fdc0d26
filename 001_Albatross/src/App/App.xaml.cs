using System.Windows;
using Albatross.Logging;
using PdfSharp.Fonts;

namespace Albatross.App;

/// <summary>
/// The weighing program's Application: runs <see cref="PesajeStart"/> and shows the main window.
/// The views for each view model are the DataTemplates in App.xaml.
/// </summary>
public partial class PesajeApp : Application {
	private PesajeStart? _start;

	protected override void OnStartup(StartupEventArgs e) {
		base.OnStartup(e);
		string settingsDirectory = PesajeStart.PrepararCarpeta(PesajeStart.CarpetaPredeterminada());
		var errorLog = new FileErrorLog(settingsDirectory);
		// An exception escaping a command on the UI thread is logged and the app stays open.
		DispatcherUnhandledException += (_, args) => {
			errorLog.LogException(LogSeverity.Critical, "App", "Error no controlado", args.Exception);
			args.Handled = true;
		};
		AppDomain.CurrentDomain.UnhandledException += (_, args) => {
			if (args.ExceptionObject is Exception ex)
				errorLog.LogException(LogSeverity.Critical, "App", "Error no controlado", ex);
		};
		TaskScheduler.UnobservedTaskException += (_, args) => {
			errorLog.LogException(LogSeverity.Critical, "App", "Error no observado en una tarea", args.Exception);
			args.SetObserved();
		};
		GlobalFontSettings.UseWindowsFontsUnderWindows = true;
		// Serial-port frames call this from other threads, so the UI work is queued, not awaited.
		_start = PesajeStart.Iniciar(settingsDirectory, errorLog, action => Dispatcher.BeginInvoke(action));
		MainWindow = new MainWindow { DataContext = _start.MainWindow };
		MainWindow.Show();
	}

	protected override void OnExit(ExitEventArgs e) {
		// Disposed off the UI thread: awaiting it here would wait on continuations queued to this
		// same, blocked dispatcher.
		if (_start is { } start)
			Task.Run(() => start.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
		base.OnExit(e);
	}
}
