using Albatross.Core;
using RelayStub;
using Microsoft.AspNetCore.Builder;
using System.Security.Cryptography;

namespace Albatross.Tests.Remote;

/// <summary>The stand-in relay on a free loopback port; Relay.HostSetting points at it.</summary>
public sealed class RelayFixture : IDisposable
{
    readonly WebApplication app = RelayServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    public string Folder { get; } = Directory.CreateTempSubdirectory("albatross-remote").FullName;

    public RelayFixture()
    {
        app.StartAsync().GetAwaiter().GetResult();
        Relay.HostSetting = app.Urls.First().Replace("http://", "ws://");
        FileTransfers.Folder = Folder;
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
    readonly string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public string DeviceKey { get { Registrations++; return key; } }
    public string Platform => "windows";
    public Task<bool> AskApprovalAsync(string peer, CancellationToken ct) { Approvals++; return Task.FromResult(Approve); }
    public byte[]? TrustedKey(byte[] access) => Granted.GetValueOrDefault(Convert.ToBase64String(access));
    public void TrustedUsed(byte[] access, string peer) { }
    public Task<bool> AskAccessAsync(string peer, CancellationToken ct) => Task.FromResult(true);
    public AccessKey GrantAccess(string peer)
    {
        var key = new AccessKey(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(32));
        Granted[Convert.ToBase64String(key.Id)] = key.Key;
        return key;
    }
    public IScreenSource? CreateScreenSource() => null;
    public IInputSink? CreateInputSink() => null;
}

sealed class TestController : IControllerPlatform, IRemoteView
{
    public readonly Dictionary<string, AccessKey> Saved = [];
    public string DisplayName => "Portable de Paul";
    public IRemoteView OpenRemote(string peer, ChatSession chat, Action closed) => this;
    public AccessKey? AccessFor(string deviceId) => Saved.GetValueOrDefault(deviceId);
    public void SaveAccess(string deviceId, string peer, AccessKey access) => Saved[deviceId] = access;
    public void ForgetAccess(string deviceId) => Saved.Remove(deviceId);
    public void SetScreen(int width, int height) { }
    public void SetDisplays(int[][]? displays, int current) { }
    public Action<int>? RequestDisplay { set { } }
    public void SetControl(Action<InputEvent>? send) { }
    public bool Show(VideoFrame frame) => true;
    public void SetRegion(RegionRect region, int? width, int? height) { }
    public Action<RegionRect>? RequestRegion { set { } }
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
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    async Task<(HostService, ControlService)> Online()
    {
        host = new HostService(hostPlatform, hostHistory);
        control = new ControlService(controllerPlatform, controllerHistory);
        host.Start();
        await Until(() => host.Link == HostService.LinkState.Online);
        return (host, control);
    }

    async Task Connected(HostService host, ControlService control, string? code)
    {
        control.Connect(host.MachineId!, code);
        await Until(() => control.State == ControlService.Phase.Active && host.Current?.State == HostService.SessionState.Active);
    }

    public void Dispose()
    {
        control?.Disconnect();
        host?.Stop();
    }

    [Fact]
    public async Task ControllerWithCodeChatsBothWays()
    {
        var (host, control) = await Online();
        Assert.Matches("^[0-9]{9}$", host.MachineId);
        await Connected(host, control, host.Code.ToLowerInvariant());

        Assert.Equal(1, hostPlatform.Approvals);
        Assert.Equal("Portable de Paul", host.Current!.Peer);
        Assert.Equal("PC de Marie", control.Detail);
        host.Chat!.Say("Bonjour");
        control.Chat!.Say("Salut");
        await Until(() => control.Chat.Messages.Count == 2 && host.Chat.Messages.Count == 2);
        Assert.Equal(["Bonjour", "Salut"], hostHistory.Records.Single(r => r.Direction == "received").Messages.Select(m => m.Text).Order());
        Assert.Equal(["Bonjour", "Salut"], controllerHistory.Records.Single(r => r.Direction == "given").Messages.Select(m => m.Text).Order());

        control.Disconnect();
        await Until(() => host.Current == null && host.Chat == null && hostHistory.Records.Single().Ended != null);
        await Until(() => hostPlatform.Registrations == 2 && host.Link == HostService.LinkState.Online);
    }

    [Fact]
    public async Task WrongCodeFailsOnBothSides()
    {
        var (host, control) = await Online();
        var code = host.Code;
        host.RenewCode();
        control.Connect(host.MachineId!, code);
        await Until(() => control.State == ControlService.Phase.Failed);

        Assert.Equal("Code incorrect.", control.Detail);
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
        Assert.Empty(hostHistory.Records);
    }

    [Fact]
    public async Task UnknownIdIsNotOnline()
    {
        control = new ControlService(controllerPlatform, controllerHistory);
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
        await Until(() => controllerPlatform.Saved.ContainsKey(host.MachineId!));
        control.Disconnect();
        await Until(() => hostPlatform.Registrations == 2 && host.Link == HostService.LinkState.Online);

        await Connected(host, control, null);
        Assert.Equal(1, hostPlatform.Approvals);
        Assert.True(host.Current!.Trusted);
    }

    [Fact]
    public async Task PresenceFollowsTheHost()
    {
        var (host, _) = await Online();
        var id = host.MachineId!;
        var online = await Relay.PresenceAsync([id, "000000000"]);
        Assert.Equal(new Relay.Presence(true, "windows"), online![id]);
        Assert.False(online["000000000"].Online);

        host.Stop();
        await Task.Delay(200);
        Assert.False((await Relay.PresenceAsync([id]))![id].Online);
        // The device key keeps its id.
        host.Start();
        await Until(() => host.Link == HostService.LinkState.Online);
        Assert.Equal(id, host.MachineId);
    }

    [Fact]
    public async Task OfferedFileArrivesWhole()
    {
        var (host, control) = await Online();
        await Connected(host, control, host.Code);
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
            Assert.StartsWith(relay.Folder, status.Path);
        }
        finally { File.Delete(path); }
    }
}
