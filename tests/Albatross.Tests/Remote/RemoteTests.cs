using Albatross.Core;
using RelayStub;
using Microsoft.AspNetCore.Builder;
using System.Security.Cryptography;

namespace Albatross.Tests.Remote;

/// <summary>The stand-in relay on a free loopback port; Relay.HostSetting points at it.</summary>
public sealed class RelayFixture : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; the bound URL is read back after start.
    /// </summary>
    readonly WebApplication app = RelayServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    public string Folder { get; } = Directory.CreateTempSubdirectory("albatross-remote").FullName;

    public RelayFixture()
    {
        // A constructor cannot await, so the start blocks here.
        app.StartAsync().GetAwaiter().GetResult();
        // Clients reach the relay over WebSockets, so the scheme is swapped.
        Relay.HostSetting = app.Urls.First().Replace("http://", "ws://");
        // Received files go to the temporary folder deleted at dispose.
        FileTransfers.Folder = Folder;
        // The expected messages in these tests are in French.
        Loc.Language = "fr";
    }

    public void Dispose()
    {
        app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Folder, true);
    }
}

sealed class TestHost : IHostPlatform
{
    public bool Approve = true;
    public int Approvals, Registrations;
    public readonly Dictionary<string, byte[]> Granted = [];
    public string DisplayName => "PC de Marie";
    /// <summary>
    /// A random key per host, so each test registers a distinct device.
    /// </summary>
    readonly string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Counts reads; tests use it to see that the host registered again after a session.
    /// </summary>
    public string DeviceKey { get { Registrations++; return key; } }
    public string Platform => "windows";
    public Task<bool> AskApprovalAsync(string peer, CancellationToken ct) { Approvals++; return Task.FromResult(Approve); }
    /// <summary>
    /// Looked up by the base64 of the id, as GrantAccess stores it.
    /// </summary>
    public byte[]? TrustedKey(byte[] access) => Granted.GetValueOrDefault(Convert.ToBase64String(access));
    public void TrustedUsed(byte[] access, string peer) { }
    public Task<bool> AskAccessAsync(string peer, CancellationToken ct) => Task.FromResult(true);
    public AccessKey GrantAccess(string peer)
    {
        var key = new AccessKey(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(32));
        Granted[Convert.ToBase64String(key.Id)] = key.Key;
        return key;
    }
    public IScreenSource? Screen;
    public IInputSink? Sink;
    public IScreenSource? CreateScreenSource() => Screen;
    public IInputSink? CreateInputSink() => Sink;
}

sealed class TestScreen : IScreenSource, IInputSink
{
    public Func<VideoFrame, Task>? Send;
    public RegionRect? Region;
    public readonly List<InputEvent> Events = [];
    public int Moves, Released;
    public bool Disposed;
    public (int Width, int Height) Start(Func<VideoFrame, Task> send) { Send = send; return (1920, 1080); }
    public void RequestKeyframe() { }
    /// <summary>
    /// Answers with half the screen size, so the test can see the region reach the controller.
    /// </summary>
    public (int Width, int Height) SetRegion(RegionRect region) { Region = region; return (960, 540); }
    public int[][]? Displays => null;
    public int Display => 0;
    public (int Width, int Height) SetDisplay(int index) => (1920, 1080);
    public void PointerMoved() => Moves++;
    public void Dispose() => Disposed = true;
    public bool CanControl => true;
    /// <summary>
    /// Events arrive from the session's side while the test reads them, so the list is locked.
    /// </summary>
    public void Handle(InputEvent e) { lock (Events) Events.Add(e); }
    public void ReleaseAll() => Released++;
}

sealed class TestController : IControllerPlatform, IRemoteView
{
    public readonly Dictionary<string, AccessKey> Saved = [];
    public (int, int)? Screen, Region;
    public Action<InputEvent>? Input;
    public Action<RegionRect>? AskRegion;
    public int Frames;
    public string DisplayName => "Portable de Paul";
    /// <summary>
    /// The controller serves as its own remote view.
    /// </summary>
    public IRemoteView OpenRemote(string peer, ChatSession chat, Action closed) => this;
    public AccessKey? AccessFor(string deviceId) => Saved.GetValueOrDefault(deviceId);
    public void SaveAccess(string deviceId, string peer, AccessKey access) => Saved[deviceId] = access;
    public void ForgetAccess(string deviceId) => Saved.Remove(deviceId);
    public void SetScreen(int width, int height) => Screen = (width, height);
    public void SetDisplays(int[][]? displays, int current) { }
    public Action<int>? RequestDisplay { set { } }
    public void SetControl(Action<InputEvent>? send) => Input = send;
    public bool Show(VideoFrame frame) { Frames++; return true; }
    public void SetRegion(RegionRect region, int? width, int? height) => Region = (width ?? 0, height ?? 0);
    public Action<RegionRect>? RequestRegion { set => AskRegion = value; }
    public Action? RequestAccess { set { } }
    public void AccessAnswered(bool granted, string message) { }
    public void Close() { }
}

public sealed class RemoteTests(RelayFixture relay) : IClassFixture<RelayFixture>, IDisposable
{
    readonly TestHost hostPlatform = new();
    readonly TestController controllerPlatform = new();
    readonly History hostHistory = new(null), controllerHistory = new(null);
    HostService? host;
    ControlService? control;

    static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms up to 500 times, about 10 s, then asserts once more so a timeout fails
        // here.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    async Task<(HostService, ControlService)> Online()
    {
        host = new HostService(hostPlatform, hostHistory);
        control = new ControlService(controllerPlatform, controllerHistory);
        host.Start();
        // Connecting before the host is online would fail.
        await Until(() => host.Link == HostService.LinkState.Online);
        return (host, control);
    }

    async Task Connected(HostService host, ControlService control, string? code)
    {
        control.Connect(host.MachineId!, code);
        // Both sides must reach Active; waiting on one alone races the other.
        await Until(() => control.State == ControlService.Phase.Active && host.Current?.State == HostService.SessionState.Active);
    }

    /// <summary>
    /// Runs after each test, so no session or relay link outlives it.
    /// </summary>
    public void Dispose()
    {
        control?.Disconnect();
        host?.Stop();
    }

    [Fact]
    public async Task ControllerWithCodeChatsBothWays()
    {
        var (host, control) = await Online();
        // A lower-case code is accepted.
        await Connected(host, control, host.Code.ToLowerInvariant());

        Assert.Equal(1, hostPlatform.Approvals);
        Assert.Equal("Portable de Paul", host.Current!.Peer);
        Assert.Equal("PC de Marie", control.Detail);
        host.Chat!.Say("Bonjour");
        control.Chat!.Say("Salut");
        await Until(() => control.Chat.Messages.Count == 2 && host.Chat.Messages.Count == 2);
        // The host records the session as "received" and the controller as "given", each holding
        // both messages.
        Assert.Equal(["Bonjour", "Salut"], hostHistory.Records.Single(r => r.Direction == "received").Messages.Select(m => m.Text).Order());
        Assert.Equal(["Bonjour", "Salut"], controllerHistory.Records.Single(r => r.Direction == "given").Messages.Select(m => m.Text).Order());

        control.Disconnect();
        await Until(() => host.Current == null && host.Chat == null && hostHistory.Records.Single().Ended != null);
        // After the session the host reads its device key again, so Registrations reaches 2 before
        // it is back online.
        await Until(() => hostPlatform.Registrations == 2 && host.Link == HostService.LinkState.Online);
    }

    [Fact]
    public void HistoryCopyKeepsItsMessagesWhileTheSessionAddsMore()
    {
        var history = new History(null);
        var id = history.Begin("received", "Paul");
        history.Add(new ChatMessage(false, "1"), id);
        // Reading a record's messages while the same session adds to it must not throw; a fresh
        // read shows both.
        foreach (var _ in history.Records.Single().Messages) history.Add(new ChatMessage(false, "2"), id);
        Assert.Equal(2, history.Records.Single().Messages.Count);
    }

    [Fact]
    public async Task WrongCodeFailsOnBothSides()
    {
        var (host, control) = await Online();
        var code = host.Code;
        // Renewing makes the old code wrong.
        host.RenewCode();
        control.Connect(host.MachineId!, code);
        await Until(() => control.State == ControlService.Phase.Failed);

        Assert.Equal("Code incorrect.", control.Detail);
        // A wrong code is refused before any approval and leaves no history.
        Assert.Equal(0, hostPlatform.Approvals);
        Assert.Null(host.Current);
        Assert.Empty(hostHistory.Records);
        // The host registers again: the right code then goes in.
        await Until(() => hostPlatform.Registrations == 2 && host.Link == HostService.LinkState.Online);
        await Connected(host, control, host.Code);
    }

    [Fact]
    public async Task RefusedApprovalShowsTheHostsReason()
    {
        var (host, control) = await Online();
        hostPlatform.Approve = false;
        control.Connect(host.MachineId!, host.Code);
        await Until(() => control.State == ControlService.Phase.Failed);

        Assert.Equal("La personne a refusé la prise en main.", control.Detail);
        await Until(() => host.Current == null);
        // A refused session leaves no history.
        Assert.Empty(hostHistory.Records);
    }

    [Fact]
    public async Task UnknownIdIsNotOnline()
    {
        control = new ControlService(controllerPlatform, controllerHistory);
        // An id no host has registered.
        control.Connect("000 000 000", "ABC123");
        await Until(() => control.State == ControlService.Phase.Failed);
        Assert.StartsWith("Cet appareil n'est pas en ligne.", control.Detail);
    }

    [Fact]
    public async Task GrantedAccessConnectsWithoutCodeOrApproval()
    {
        var (host, control) = await Online();
        await Connected(host, control, host.Code);
        control.RequestAccess();
        // The access is saved under the host's MachineId.
        await Until(() => controllerPlatform.Saved.ContainsKey(host.MachineId!));
        control.Disconnect();
        await Until(() => hostPlatform.Registrations == 2 && host.Link == HostService.LinkState.Online);

        await Connected(host, control, null);
        // Still 1: the second connection skipped approval.
        Assert.Equal(1, hostPlatform.Approvals);
        Assert.True(host.Current!.Trusted);
    }

    [Fact]
    public async Task PresenceFollowsTheHost()
    {
        var (host, _) = await Online();
        var id = host.MachineId!;
        Assert.Equal(new Relay.Presence(true, "windows"), (await Relay.PresenceAsync([id]))![id]);

        host.Stop();
        // The relay sees the socket close a moment later.
        for (var i = 0; i < 100 && (await Relay.PresenceAsync([id]))![id].Online; i++) await Task.Delay(50);
        Assert.False((await Relay.PresenceAsync([id]))![id].Online);
    }

    [Fact]
    public async Task ScreenGoesOutAndInputComesIn()
    {
        var screen = new TestScreen();
        hostPlatform.Screen = screen;
        hostPlatform.Sink = screen;
        var (host, control) = await Online();
        await Connected(host, control, host.Code);
        await Until(() => controllerPlatform.Screen == (1920, 1080) && controllerPlatform.Input != null);

        // Sent through the callback the host passed to Start; the controller must show it.
        await screen.Send!(new VideoFrame(true, [[0x67, 1]], [0, 0, 0, 1, 0x65]));
        controllerPlatform.AskRegion!(new RegionRect(0.5, 0.5, 0.5, 0.5));
        controllerPlatform.Input!(new InputEvent { Kind = InputEvent.Kinds.Move, X = 0.5, Y = 0.5 });
        // Reset adds no event but releases all keys; the move counts once in Moves.
        controllerPlatform.Input(new InputEvent { Kind = InputEvent.Kinds.Reset });
        await Until(() => controllerPlatform.Frames == 1 && controllerPlatform.Region == (960, 540) && screen.Released == 1);
        Assert.Equal(new RegionRect(0.5, 0.5, 0.5, 0.5), screen.Region);
        Assert.Equal(InputEvent.Kinds.Move, screen.Events.Single().Kind);
        Assert.Equal(1, screen.Moves);

        host.EndSession();
        await Until(() => control.State == ControlService.Phase.Ended && screen.Disposed);
        // Ending the session releases all keys again, so the count is 2.
        Assert.Equal(2, screen.Released);
    }

    [Fact]
    public async Task OfferedFileArrivesWhole()
    {
        var (host, control) = await Online();
        await Connected(host, control, host.Code);
        // Two full chunks plus a short last one, so both cases are exercised.
        var data = RandomNumberGenerator.GetBytes(FileTransfers.ChunkSize * 2 + 1000);
        var path = Path.Combine(Path.GetTempPath(), $"albatross-{Guid.NewGuid()}.bin");
        File.WriteAllBytes(path, data);
        try
        {
            control.Chat!.Files!.Send(path);
            TransferStatus? status = null;
            await Until(() => host.Chat!.Messages.FirstOrDefault(m => m.File != null) is { } note
                && (status = host.Chat.Transfer(note.Id)) is { State: TransferState.Received });
            Assert.Equal(data, File.ReadAllBytes(status!.Path!));
            // The received file is saved under FileTransfers.Folder, set by the fixture.
            Assert.StartsWith(relay.Folder, status.Path);
        }
        finally { File.Delete(path); }
    }
}
