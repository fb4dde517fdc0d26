using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// Records what happened before Albatross closed, without growing into bug reporting: the app is
/// local-first, so a crash stays in the user's profile.
/// </summary>
public static class CrashLog
{
    public static void Install()
    {
        // Runtime-level crashes end the process through Fatal; failed tasks nobody awaited are
        // only logged and marked observed so they do not end the process.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fatal(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { Write("Tâche en erreur", e.Exception); e.SetObserved(); };
    }

    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Albatross", "crash.log");
    private static int reported;

    public static void Fatal(Exception? error)
    {
        Write("Plantage", error);
        // Only the first caller shows the dialog; later or concurrent crashes are logged and exit
        // silently.
        if (Interlocked.Exchange(ref reported, 1) == 0)
        {
            string about;
            // Translation may itself be what failed, so an untranslated message is the fallback.
            try { about = Loc.L("Albatross a rencontré une erreur et doit se fermer.\n\nLe détail est enregistré dans :\n{0}", Path); }
            catch { about = "Albatross a rencontré une erreur et doit se fermer.\n\n" + Path; }
            try
            {
                MessageBox.Show(about + "\n\n" + error?.Message, "Albatross", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
        // The process always ends here, even when logging or the dialog failed.
        Environment.Exit(1);
    }

    private static void Write(string what, Exception? error)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Command-line arguments go into the line so the crash can be tied to how the app was
            // started.
            var arguments = string.Join(' ', Environment.GetCommandLineArgs().Skip(1));
            File.AppendAllText(Path,
                $"── {DateTime.Now:yyyy-MM-dd HH:mm:ss} · {what} · Albatross {typeof(CrashLog).Assembly.GetName().Version} · {RuntimeInformation.OSDescription} · {arguments}\n{error}\n\n");
        }
        catch { } // a logger that can crash is worse than one that loses a line
    }
}
