using Albatross.Core;
using Albatross.Platform;
using Albatross.UI;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Albatross;

/// The windowed shell: one mutex (a single relay identity), the tray and the main window.
/// Chat pops by itself when the message arrives — from either side.
public partial class App : Application, IHostPlatform, IControllerPlatform
{
    public static new App Current => (App)Application.Current;

    static App() => CrashLog.Install();

    public HostService Host { get; private set; } = null!;
    public ControlService Control { get; private set; } = null!;

    /// The conversation this device keeps with each friend
    public History History { get; } = new(AppPaths.File("history.json"));

    private Mutex? single;
    private EventWaitHandle? showSignal;
    private Tray? tray;
    private MainWindow? main;
    public bool Quitting { get; private set; }

    private string offered = "";

    public App()
    {
        // Marking the exception handled stops WPF from tearing the process down on its own, so
        // CrashLog.Fatal decides what happens next.
        DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            CrashLog.Fatal(e.Exception);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex is held in a field for the life of the process. "Local\\" scopes it to the
        // login session, so each user gets one copy, and "first" is false when another copy
        // already owns it.
        single = new Mutex(true, "Local\\fr.galrevio.albatross", out bool first);
        // AutoReset means each Set releases exactly one wait of the loop below, so one second
        // launch gives one ShowMain.
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\fr.galrevio.albatross.show");
        if (!first)
        {
            // A second launch hands over to the running one
            showSignal.Set();
            // The second copy quits before any service is built, so it never opens a relay
            // connection of its own.
            Shutdown();
            return;
        }
        // A later launch asks for the window — show it, don't start a second one
        new Thread(() =>
        {
            // WaitOne blocks a background thread that never ends on its own and does not keep the
            // process alive. The window belongs to the dispatcher, so the request is posted there.
            while (showSignal.WaitOne())
                Dispatcher.BeginInvoke(() => ShowMain(null));
        })
        { IsBackground = true }.Start();

        Loc.Language = Settings.Current.Language;
        Relay.HostSetting = Settings.Current.RelayHost;
        FileTransfers.Folder = AppPaths.Downloads;
        VoiceCall.OpenAudio = captured => new WaveAudio(captured);
        SharedClipboard.Access = new WindowsClipboard();
        LaunchAtLogin.ApplyDefault();

        Host = new HostService(this, History);
        Control = new ControlService(this, History);
        Host.ChatStarted += ChatWindow.Follow;
        Control.ChatStarted += ChatWindow.Follow;
        Control.Changed += () =>
        {
            // The device reached is remembered, with the id that was dialled, for the next launch
            if (Control.State == ControlService.Phase.Active && Control.Detail is { } peer && Control.DeviceId is { } id)
                Dispatcher.BeginInvoke(() => Settings.Current.DeviceUsed(id, peer, Control.PeerPlatform));
        };
        Host.Changed += () => Dispatcher.BeginInvoke(() => TrustedBanner.Update(Host.Current, Host.Chat));

        Host.Start();
        // The machine must not sleep while called — and may, once nobody's on
        Host.Changed += () => Dispatcher.BeginInvoke(UpdatePower);
        // Called once here for the state at startup, since the handler above only runs on later
        // changes.
        UpdatePower();
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, ev) =>
        {
            // It slept and came back: the old connection is dead, so take the call again
            if (ev.Mode == Microsoft.Win32.PowerModes.Resume)
                Dispatcher.BeginInvoke(Host.Reconnect);
        };

        tray = new Tray();
        Updater.Shared.Changed += () => Dispatcher.BeginInvoke(OfferUpdate);
        Host.Changed += () => Dispatcher.BeginInvoke(OfferUpdate);
        Control.Changed += () => Dispatcher.BeginInvoke(OfferUpdate);
        Updater.Shared.Start();

        // Starting at login keeps the mutex and the call available — no one to greet
        if (!e.Args.Contains("--background"))
            ShowMain(null);
    }

    /// No update is offered while a session is on.
    private void OfferUpdate()
    {
        // Each version is presented at most once per run, even though three events call this. An
        // empty "offered" lets the first available version through.
        if (Updater.Shared.Available is not { } feed || feed.Version == offered) return;
        // "offered" is left unchanged when a session blocks the offer, so the Host and Control
        // changes that end the session offer the update then.
        if (Host.Current != null || Control.IsBusy) return;
        offered = feed.Version;
        UpdateWindow.Present(feed);
    }

    public void UpdatePower() =>
        Power.Update(Host.Current?.State == HostService.SessionState.Active);

    public void ShowMain(Section? section = null)
    {
        main ??= new MainWindow();
        main.Show(section);
    }

    public void SetLanguage(string code)
    {
        Settings.Current.Language = code;
        Settings.Current.Save();
        Loc.Language = code;
        tray?.Refresh();
        if (main is { } old)
        {
            // Rebuilt rather than patched, in the same place
            main = new MainWindow
            {
                Left = old.Left, Top = old.Top, Width = old.Width, Height = old.Height,
                WindowState = old.WindowState, WindowStartupLocation = WindowStartupLocation.Manual
            };
            // The new window is shown before the old one is replaced.
            main.Show(Section.Settings);
            old.Replace();
        }
    }

    public void Quit()
    {
        // Set before any session is ended or window closed.
        Quitting = true;
        if (Control.IsBusy) Control.Disconnect();
        Host.Stop();
        tray?.Dispose();
        Shutdown();
    }

    // ── Platform by WPF ──
    public string DisplayName => Identity.DisplayName;
    public string DeviceKey => global::Albatross.Platform.DeviceKey.Value;
    public string Platform => "windows";

    public Task<bool> AskApprovalAsync(string peer, CancellationToken ct)
    {
        ShowMain(Section.Receive);
        return ApprovalWindow.AskAsync(peer, ct);
    }
    public byte[]? TrustedKey(byte[] access) => Settings.Current.TrustedKey(access);
    public void TrustedUsed(byte[] access, string peer) => Settings.Current.TrustedUsed(access, peer);
    public AccessKey GrantAccess(string peer) => Settings.Current.Grant(peer);
    public Task<bool> AskAccessAsync(string peer, CancellationToken ct) => ApprovalWindow.AskAccessAsync(peer, ct);
    public IScreenSource CreateScreenSource() => new ScreenSource();
    public IInputSink CreateInputSink() => new InputInjector();
    public IRemoteView OpenRemote(string peer, ChatSession chat, Action closed) => new RemoteWindow(peer, chat, closed);

    public AccessKey? AccessFor(string deviceId) => Settings.Current.AccessFor(deviceId);
    public void SaveAccess(string deviceId, string peer, AccessKey access) =>
        Settings.Current.SaveAccess(deviceId, peer, access);
    public void ForgetAccess(string deviceId) => Settings.Current.ForgetAccess(deviceId);

    /// <summary>
    /// The id dialled is remembered by Control as DeviceId, set before any Changed of the session
    /// and left alone by a call made while busy.
    /// </summary>
    public void Connect(string id, string? code) => Control.Connect(id, code);
}
