using System.Net.WebSockets;
using System.Threading.Channels;

namespace Albatross.Core;

/// <summary>
/// The controlling side: connects to a remote device, runs the session and
/// shows the remote screen.
/// </summary>
public sealed class ControlService
{
    private readonly IControllerPlatform platform;
    private readonly History history;
    public enum Phase { Idle, Connecting, AwaitingApproval, Active, Failed, Ended }
    public Phase State { get; private set; } = Phase.Idle;
    public string? Detail { get; private set; }
    public ChatSession? Chat { get; private set; }
    /// <summary>The helper's platform, as it reported it.</summary>
    public string PeerPlatform { get; private set; } = "mac";
    CancellationTokenSource? job;
    Channel<InputEvent>? inputs;
    Guid? record;
    public string? DeviceId { get; private set; }
    /// <summary>Keys requested for the device, waiting on the helper's decision.</summary>
    public bool AccessPending { get; private set; }
    public event Action? Changed;
    public event Action<ChatSession>? ChatStarted;

    public ControlService(IControllerPlatform platform, History history)
    {
        this.platform = platform;
        this.history = history;
    }

    public bool IsBusy => State is Phase.Connecting or Phase.AwaitingApproval or Phase.Active;

    public void Connect(string id, string? code)
    {
        if (IsBusy) return;
        // Only the digits of the id are kept, so an id typed with spaces or dashes reaches the
        // same device.
        var digits = new string(id.Where(char.IsDigit).ToArray());
        // Without a code, the saved keys for this device are used instead; with a code, saved keys
        // are ignored.
        var access = code == null ? platform.AccessFor(digits) : null;
        if (code == null && access == null)
        {
            Set(Phase.Failed, Loc.L("Pas d'accès sans code pour cet appareil : saisis le code."));
            return;
        }
        DeviceId = digits;
        AccessPending = false;
        Set(Phase.Connecting);
        job = new CancellationTokenSource();
        // Not awaited: RunAsync reports its own failures through its catch and Set.
        _ = RunAsync(digits, code, access, job.Token);
    }

    /// <summary>Asks for keys (one tap) once connected with a code; the keys are saved
    /// when the helper accepts.</summary>
    public void RequestAccess()
    {
        // AccessPending stops a second request while the helper has not yet answered the first.
        if (State != Phase.Active || channel is not { } open || AccessPending) return;
        AccessPending = true;
        _ = open.SendAsync(new ControlMessage { Kind = "accessRequest" });
    }

    public void Disconnect()
    {
        // Cancelling first makes RunAsync's catch return without replacing Ended with Failed.
        job?.Cancel();
        CloseRemote();
        if (channel is { } open)
            _ = open.SendAsync(new ControlMessage { Kind = "bye" }).ContinueWith(_ => open.Close());
        channel = null;
        EndRecord();
        Set(Phase.Ended, Loc.L("Session terminée."));
    }

    SecureChannel? channel;
    IRemoteView? remote;

    async Task RunAsync(string id, string? code, AccessKey? access, CancellationToken ct)
    {
        try
        {
            var ws = await Relay.ConnectAsync("/connect", new Dictionary<string, string>
            {
                ["id"] = id,
            }, ct);
            var channel = await SecureChannel.OpenAsync(ws, SecureChannel.Role.Controller, code, access, null, ct);
            this.channel = channel;
            await channel.SendAsync(new ControlMessage { Kind = "hello", Name = platform.DisplayName, Features = Features.Supported }, ct);
            Set(Phase.AwaitingApproval);
            var reply = await channel.ReceiveControlAsync(ct);
            if (reply.Kind != "accepted")
            {
                channel.Close();
                this.channel = null;
                Set(Phase.Failed, reply.Reason != null ? Loc.PeerText(reply.Reason) : Loc.L("La prise en main a été refusée."));
                return;
            }
            var name = reply.Name ?? Loc.L("Appareil distant");
            // Defaults to "mac" when the helper does not report its platform.
            PeerPlatform = reply.Platform ?? "mac";
            var rec = history.Begin("given", name, Relay.FormatId(id));
            record = rec;
            var chat = new ChatSession(name, rec, history, text => _ = channel.SendAsync(new ControlMessage { Kind = "chat", Text = text }));
            if (reply.Features?.Contains("files") == true) chat.Files = new FileTransfers(channel, chat);
            if (reply.Features?.Contains("voice") == true) chat.Voice = new VoiceCall(channel, chat);
            if (reply.Features?.Contains("clipboard") == true) chat.Clipboard = SharedClipboard.Start(channel, true);
            Chat = chat;
            ChatStarted?.Invoke(chat);
            Set(Phase.Active, name);
            var remote = platform.OpenRemote(name, chat, () => Disconnect());
            this.remote = remote;
            var input = StartInput(channel);
            remote.RequestRegion = rect => _ = channel.SendAsync(ControlMessage.ForRegion(rect));
            remote.RequestDisplay = index => _ = channel.SendAsync(new ControlMessage { Kind = "display", Display = index });
            // The button to ask for code-free access is offered only when no keys are saved for
            // this device.
            remote.RequestAccess = platform.AccessFor(id) == null ? RequestAccess : null;
            // MinValue lets the first frame that cannot be shown ask for a key frame at once.
            var lastKeyframe = DateTime.MinValue;
            while (true)
            {
                var (kind, payload) = await channel.ReceiveAsync();
                if (kind == SecureChannel.Kind.Control)
                {
                    var message = Json.Decode<ControlMessage>(payload);
                    if (message == null) continue;
                    // File transfer, voice and clipboard see each message first; a message one of
                    // them handles goes no further.
                    if ((chat.Files?.Handle(message) ?? false) || (chat.Voice?.Handle(message) ?? false)
                        || (chat.Clipboard?.Handle(message) ?? false)) continue;
                    if (message.Kind == "chat" && message.Text != null) { chat.Received(message.Text); continue; }
                    if (message.Kind == "region" && message.RegionRect is { } r)
                    { remote.SetRegion(r, message.Width, message.Height); continue; }
                    if (message.Kind == "screen" && message.Width is { } w && message.Height is { } h)
                    {
                        remote.SetScreen(w, h);
                        remote.SetDisplays(message.Displays, message.Display ?? 0);
                        // Input is passed to the view only while the helper reports control as
                        // allowed; null turns it off.
                        remote.SetControl(message.Control == true ? input : null);
                        continue;
                    }
                    if (message.Kind == "accessGranted")
                    {
                        AccessGranted(message, id, name, remote);
                        continue;
                    }
                    if (message.Kind == "accessRefused")
                    {
                        AccessPending = false;
                        remote.AccessAnswered(false, message.Reason != null ? Loc.PeerText(message.Reason) : Loc.L("La personne n'a pas accordé l'accès sans code."));
                        continue;
                    }
                    // Kinds not handled above are ignored, so a newer helper's extra messages do
                    // not end the session.
                    if (message.Kind != "bye") continue;
                    channel.Close();
                    this.channel = null;
                    CloseRemote();
                    EndRecord();
                    Set(Phase.Ended, message.Reason != null ? Loc.PeerText(message.Reason) : Loc.L("Session terminée."));
                    return;
                }
                if (kind == SecureChannel.Kind.File) { chat.Files?.Receive(payload); continue; }
                if (kind == SecureChannel.Kind.Audio) { chat.Voice?.Receive(payload); continue; }
                if (kind != SecureChannel.Kind.Video) continue;
                var frame = VideoFrame.Parse(payload);
                if (frame != null && remote.Show(frame)) continue;
                // A frame that could not be shown: ask the helper for a key frame,
                // at most once a second.
                if (DateTime.UtcNow - lastKeyframe > TimeSpan.FromSeconds(1))
                {
                    lastKeyframe = DateTime.UtcNow;
                    await channel.SendAsync(new ControlMessage { Kind = "keyframe" });
                }
            }
        }
        catch (Exception error)
        {
            // After Disconnect the session is already Ended and cleaned up, so nothing more
            // happens here.
            if (ct.IsCancellationRequested) return;
            CloseRemote();
            this.channel?.Close();
            this.channel = null;
            EndRecord();
            // Saved keys the helper rejects are forgotten, so the next attempt asks for the code.
            if (access != null && error is BadCodeException) platform.ForgetAccess(id); // keys rejected
            Set(Phase.Failed, access == null ? Explain(error) : ExplainAccess(error));
        }
    }

    /// <summary>Explains a failure to connect with saved keys.</summary>
    public static string ExplainAccess(Exception e) => e switch
    {
        RelayRefusedException => Explain(e),
        BadCodeException => Loc.L("L'accès sans code a été retiré sur cet appareil. Saisis le code affiché dessus."),
        ProtocolException or ChannelClosedException or WebSocketException =>
            Loc.L("Connexion sans code impossible : Albatross est peut-être à mettre à jour sur cet appareil. Sinon, saisis le code affiché dessus."),
        _ => e.Message,
    };

    /// <summary>The helper accepted: the shared secret becomes keys for this device,
    /// matching ours — the next session opens without the code.</summary>
    void AccessGranted(ControlMessage message, string id, string peer, IRemoteView remote)
    {
        // Cleared before decoding, so a malformed grant still allows a new request.
        AccessPending = false;
        try
        {
            var keys = new AccessKey(Convert.FromBase64String(message.Access ?? ""),
                Convert.FromBase64String(message.Key ?? ""));
            // A grant needs a 16-byte id and a 32-byte key; missing fields decode to empty arrays
            // and are dropped here.
            if (keys.Id.Length != 16 || keys.Key.Length != 32) return;
            platform.SaveAccess(id, peer, keys);
            remote.AccessAnswered(true, Loc.L("La prochaine fois, connecte-toi à {0} depuis Appareils, sans code : la session s'ouvrira aussitôt.", peer));
        }
        catch (FormatException) { }
    }

    // Input events are sent in order by a single reader.
    Action<InputEvent> StartInput(SecureChannel channel)
    {
        // With one reader, events are sent in the order they were written. On an unbounded queue,
        // TryWrite does not block the view.
        var queue = Channel.CreateUnbounded<InputEvent>(new() { SingleReader = true });
        inputs = queue;
        _ = Task.Run(async () =>
        {
            await foreach (var input in queue.Reader.ReadAllAsync())
            {
                // The sending loop stops at the first failed send.
                try { await channel.SendAsync(SecureChannel.Kind.Input, Json.Encode(input)); }
                catch { return; }
            }
        });
        return e => queue.Writer.TryWrite(e);
    }

    void CloseRemote()
    {
        // Completing the writer ends the sending loop, and any later TryWrite returns false.
        inputs?.Writer.TryComplete();
        inputs = null;
        remote?.Close();
        remote = null;
    }

    void EndRecord()
    {
        // Clearing the record makes a second call end nothing, since both Disconnect and the
        // failure path call this.
        if (record is { } id) history.End(id);
        record = null;
        Chat?.Finish();
    }

    void Set(Phase phase, string? detail = null)
    {
        State = phase;
        Detail = detail;
        Changed?.Invoke();
    }

    /// <summary>
    /// The arms match in order, so the 404 and 429 cases must stay ahead of the general relay
    /// refusal.
    /// </summary>
    public static string Explain(Exception error) => error switch
    {
        RelayRefusedException { Status: 404 } => Loc.L("Cet appareil n'est pas en ligne. Vérifie l'identifiant et qu'Albatross est ouvert dessus."),
        RelayRefusedException { Status: 429 } => Loc.L("Trop de tentatives. Réessaie dans une heure."),
        RelayRefusedException => Loc.L("Le relais Albatross est injoignable. Vérifie la connexion à Internet."),
        BadCodeException => Loc.L("Code incorrect."),
        _ => error.Message,
    };

}
