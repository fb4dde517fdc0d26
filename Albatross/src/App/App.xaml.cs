using System.Windows;
using System.Windows.Threading;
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
		// Disposed on this thread while the dispatcher keeps running its continuations: the weighing
		// screen's scale list is bound to its view and may only change on the UI thread.
		if (_start is { } start) {
			var frame = new DispatcherFrame();
			Task.WhenAny(start.DisposeAsync().AsTask(), Task.Delay(TimeSpan.FromSeconds(5)))
				.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
			Dispatcher.PushFrame(frame);
		}
		base.OnExit(e);
	}
}
