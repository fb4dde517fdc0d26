using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// Checks the update server for a newer version, described in windows.json.
/// </summary>
public sealed class Updater
{
    public static readonly Updater Shared = new();
    private const string BaseUrl = "https://albatross.vendor.example/";
    private static readonly TimeSpan Period = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public Feed? Available { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastCheck { get; private set; }
    public event Action? Changed;

    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>Checks on every launch, a little delayed so it doesn't slow anything down, then every few hours.</summary>
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            for (;;)
            {
                await CheckAsync();
                await Task.Delay(Period);
            }
        });
    }

    public async Task<Feed?> CheckAsync()
    {
        try
        {
            // The feed lives in the same folder as the package.
            // Never cached: the file changes with every single update.
            var feed = await Http.GetFromJsonAsync<Feed>(BaseUrl + "windows.json?t=" + DateTime.UtcNow.Ticks, Json.Options);
            LastError = null;
            Available = feed != null && Version.TryParse(feed.Version, out var v) && v > Current ? feed : null;
        }
        catch (Exception e) { LastError = Loc.L("Contrôle impossible : {0}", e.Message); }
        LastCheck = DateTime.Now;
        Changed?.Invoke();
        return Available;
    }

    /// <summary>Downloads the Windows package, checks it, then hands it to the standard installer.
    /// The app steps aside first, since the installer needs to replace the locked file.</summary>
    public async Task InstallAsync(Feed feed, IProgress<double> progress, Action quit)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Albatross-mise-a-jour");
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(feed.File);
        // The name ends up inside a cmd.exe line, where these characters are interpreted.
        if (name.IndexOfAny(['%', '^', '"']) >= 0) name = "Albatross.msi";
        var msi = Path.Combine(folder, name);

        using (var response = await Http.GetAsync(BaseUrl + Uri.EscapeDataString(feed.File), HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? feed.Size;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(msi);
            var buffer = new byte[65536];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0)
                    progress.Report(done / (double)total);
            }
        }

        // Refuse to install anything the feed doesn't vouch for. The feed itself comes from the same
        // place as the package though, so this catches a damaged download rather than a hostile one.
        if (!string.IsNullOrEmpty(feed.Sha256))
        {
            await using var output = File.OpenRead(msi);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(output)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Closed first: an open file cannot be deleted.
                await output.DisposeAsync();
                File.Delete(msi);
                throw new InvalidOperationException(Loc.L("Le fichier téléchargé est altéré (empreinte différente). Réessaie plus tard."));
            }
        }

        var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Albatross", "Albatross.exe");
        var log = Path.Combine(folder, "installation.log");
        // After the installer returns, relaunch the per-user installation.
        var relaunch = $"timeout /t 2 /nobreak >nul & msiexec /i \"{msi}\" /passive /norestart /l*v \"{log}\" & start \"\" \"{app}\"";
        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + relaunch) { CreateNoWindow = true, UseShellExecute = false });
        quit();
    }

    public sealed record Feed(string Version, string File, long Size, string Sha256);
}

/// <summary>Clipboard access for plain text, skipping content marked as not for clipboard monitors.</summary>
public sealed class WindowsClipboard : IClipboardAccess
{
    /// <summary>Format marking content that clipboard monitors are asked not to read.</summary>
    private const string Excluded = "ExcludeClipboardContentFromMonitorProcessing";

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    // These run on the application's thread, and are retried a little while another app holds
    // the clipboard open before giving up.

    public uint Sequence => GetClipboardSequenceNumber();

    public string? GetText() => OnUi(() =>
    {
        if (System.Windows.Clipboard.ContainsData(Excluded)) return null;
        return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
    });

    /// <summary>Changes the clipboard without asking for it back: plain text, at the cost of any rich formatting already there.</summary>
    public void SetText(string text) => OnUi(() => { System.Windows.Clipboard.SetDataObject(text, copy: true); return true; });

    private static T OnUi<T>(Func<T> read) => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return read(); }
            catch (COMException) when (attempt < 4) { Thread.Sleep(50); }
            catch (COMException) { return default!; }
        }
    });
}
