using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Albatross.Core;

/// <summary>
/// The helped side: registers with the relay under this device's key, waits for a controller,
/// and runs the session — approval, screen, input, chat, files, calls and clipboard.
/// </summary>
public sealed class HostService
{
    public enum LinkState { Offline, Connecting, Online }
    /// <summary>Pending waits for the person's approval; Active is a session that runs.</summary>
    public enum SessionState { Pending, Active }

    /// <summary>
    /// Trusted is true only when the controller came in with a stored access key and so skipped the
    /// approval prompt.
    /// </summary>
    public sealed class Session
    {
        public string Peer { get; init; } = "";
        /// <summary>Local time: it is shown as it is.</summary>
        public DateTime Started { get; } = DateTime.Now;
        public SessionState State { get; internal set; }
        public bool Trusted { get; init; }
    }

    /// <summary>Wait before registering again after the relay could not be reached.</summary>
    static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);

    private readonly IHostPlatform platform;
    private readonly History history;
    private readonly object gate = new();
    /// <summary>
    /// This cancels the registration loop that is running. Start replaces it, so only one loop
    /// registers this device's key at a time.
    /// </summary>
    CancellationTokenSource? job;
    // The running session's parts, taken once by End.
    SecureChannel? channel;
    /// <summary>
    /// End cancels this. That ends the approval prompt and any access question tied to the session.
    /// </summary>
    CancellationTokenSource? live;
    IScreenSource? source;
    IInputSink? sink;
    Guid? record;

    public LinkState Link { get; private set; } = LinkState.Offline;
    public string? OfflineReason { get; private set; }
    /// <summary>The 9-digit id the relay gave this device; null until registered.</summary>
    public string? MachineId { get; private set; }
    public string Code { get; private set; } = NewCode();
    public Session? Current { get; private set; }
    public ChatSession? Chat { get; private set; }
    public event Action? Changed;
    public event Action<ChatSession>? ChatStarted;

    public HostService(IHostPlatform platform, History history)
    {
        this.platform = platform;
        this.history = history;
    }

    /// <summary>Registers with the relay; a registration already running is dropped first.</summary>
    public void Start()
    {
        // Without this cancel, two loops would register the same key and serve controllers side by
        // side.
        job?.Cancel();
        job = new CancellationTokenSource();
        _ = RunAsync(job.Token);
    }

    /// <summary>After sleep or a change of relay: the old link is dead or wrong.</summary>
    public void Reconnect() => Start();

    /// <summary>Leaves the relay: the device shows offline.</summary>
    public void Stop()
    {
        job?.Cancel();
        job = null;
        End(bye: true);
        Set(LinkState.Offline);
    }

    public void RenewCode()
    {
        Code = NewCode();
        Changed?.Invoke();
    }

    public void EndSession() => End(bye: true);

    static string NewCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);

    async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The socket is declared outside the try so that both catch blocks can close it.
            WebSocket? ws = null;
            try
            {
                // Also after a session: until the relay lists it again, no controller can reach it.
                Set(LinkState.Connecting);
                ws = await Relay.ConnectAsync("/host", new Dictionary<string, string>
                {
                    ["key"] = platform.DeviceKey,
                    ["platform"] = platform.Platform,
                }, ct);
                // The relay answers the registration with {"id":"…"}, then sends one more text
                // when a controller arrives.
                using (var welcome = JsonDocument.Parse(await Relay.ReceiveAsync(ws, ct)))
                    MachineId = welcome.RootElement.GetProperty("id").GetString();
                OfflineReason = null;
                Set(LinkState.Online);
                // Only the arrival of this text matters and its content is ignored. The same
                // socket then carries the controller's session.
                await Relay.ReceiveAsync(ws, ct);
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                if (ws != null) Relay.Close(ws);
                OfflineReason = error is RelayRefusedException
                    ? Loc.L("Le relais Albatross est injoignable. Vérifie la connexion à Internet.")
                    : error.Message;
                Set(LinkState.Offline);
                // A cancelled delay is swallowed. The while condition then ends the loop.
                try { await Task.Delay(Retry, ct); } catch (OperationCanceledException) { }
                continue;
            }
            catch
            {
                // This path is reached only on cancellation by Start or Stop: the socket is closed
                // and this loop ends for good.
                if (ws != null) Relay.Close(ws);
                return;
            }
            // ServeAsync never throws, so the loop always goes on to register again after a
            // session.
            await ServeAsync(ws, ct);
        }
    }

    /// <summary>One controller, from the handshake to the end of its session; never throws.</summary>
    async Task ServeAsync(WebSocket ws, CancellationToken ct)
    {
        try
        {
            // Code is read once here, so a RenewCode during the session does not affect this
            // handshake.
            var channel = await SecureChannel.OpenAsync(ws, SecureChannel.Role.Host, Code, null, platform.TrustedKey, ct);
            var hello = await channel.ReceiveControlAsync(ct);
            if (hello.Kind != "hello") throw new ProtocolException();
            var name = hello.Name ?? Loc.L("Appareil distant");
            var session = new CancellationTokenSource();
            // These are stored under the gate so that End, from any thread, finds the channel to
            // close and the token to cancel.
            lock (gate) { this.channel = channel; live = session; }
            // The controller sends nothing more before the answer: a read that ends means it left.
            Task<(SecureChannel.Kind Kind, byte[] Payload)>? first = channel.ReceiveAsync(ct);
            var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Token);
            // The read ending, with data or a fault, cancels the approval prompt.
            _ = first.ContinueWith(_ => { try { waiting.Cancel(); } catch (ObjectDisposedException) { } });

            Session current;
            if (channel.Access is { } access)
            {
                platform.TrustedUsed(access, name);
                current = new Session { Peer = name, State = SessionState.Active, Trusted = true };
            }
            else
            {
                current = new Session { Peer = name, State = SessionState.Pending };
                Current = current;
                Changed?.Invoke();
                bool approved;
                try { approved = await platform.AskApprovalAsync(name, waiting.Token); }
                catch (OperationCanceledException) { approved = false; }
                // A read that finished during the prompt means the controller spoke or left, so
                // the session is refused even if the person approved.
                if (!approved || first.IsCompleted)
                {
                    await channel.SendAsync(new ControlMessage { Kind = "refused", Reason = "La personne a refusé la prise en main." }, ct);
                    // No bye is sent here because the refusal has already told the controller.
                    End(bye: false);
                    return;
                }
                current.State = SessionState.Active;
            }

            await channel.SendAsync(new ControlMessage
            {
                Kind = "accepted", Name = platform.DisplayName, Platform = platform.Platform, Features = Features.Supported,
            }, ct);
            var rec = history.Begin("received", name);
            // Chat lines are sent without awaiting the send.
            var chat = new ChatSession(name, rec, history, text => _ = channel.SendAsync(new ControlMessage { Kind = "chat", Text = text }));
            // A part runs only when both sides speak it.
            bool Both(string feature) => hello.Features?.Contains(feature) == true && Features.Supported.Contains(feature);
            if (Both(FileTransfers.Feature)) chat.Files = new FileTransfers(channel, chat);
            if (Both(VoiceCall.Feature)) chat.Voice = new VoiceCall(channel, chat);
            if (Both(SharedClipboard.Feature)) chat.Clipboard = SharedClipboard.Start(channel, false);
            var sink = platform.CreateInputSink();
            // The history record is stored under the gate so that End closes it, whichever path
            // ends the session.
            lock (gate) { record = rec; this.sink = sink; }
            Current = current;
            Chat = chat;
            ChatStarted?.Invoke(chat);
            Changed?.Invoke();

            var source = platform.CreateScreenSource();
            lock (gate) this.source = source;
            // Control tells the controller whether input is accepted, which is true only when a
            // sink exists and can control.
            async Task SendScreen((int Width, int Height) size) => await channel.SendAsync(new ControlMessage
            {
                Kind = "screen", Width = size.Width, Height = size.Height, Displays = source!.Displays,
                Display = source.Display, Control = sink?.CanControl == true,
            });
            if (source != null)
            {
                (int, int) size;
                // Start returns the initial screen size, and each frame goes out on the video
                // kind.
                try { size = source.Start(frame => channel.SendAsync(SecureChannel.Kind.Video, frame.Serialize())); }
                catch (Exception error)
                {
                    // This sends a bye with a reason so the controller learns why the screen never
                    // came.
                    End(bye: true, "L'appareil aidé n'a pas pu partager son écran : " + error.Message);
                    return;
                }
                await SendScreen(size);
            }

            while (true)
            {
                // The first iteration awaits the read started before approval; later ones start a
                // new read.
                var (kind, payload) = await (first ?? channel.ReceiveAsync(ct));
                first = null;
                if (kind == SecureChannel.Kind.Control)
                {
                    var message = Json.Decode<ControlMessage>(payload);
                    // A control payload that does not decode is ignored.
                    if (message == null) continue;
                    // File, voice and clipboard handlers see the message first, and one that
                    // claims it stops further handling.
                    if ((chat.Files?.Handle(message) ?? false) || (chat.Voice?.Handle(message) ?? false)
                        || (chat.Clipboard?.Handle(message) ?? false)) continue;
                    switch (message.Kind)
                    {
                        case "chat" when message.Text != null:
                            chat.Received(message.Text);
                            break;
                        case "keyframe":
                            source?.RequestKeyframe();
                            break;
                        case "region" when source != null:
                            var rect = message.RegionRect ?? RegionRect.Full;
                            await channel.SendAsync(ControlMessage.ForRegion(rect, source.SetRegion(rect)), ct);
                            break;
                        case "display" when source != null && message.Display is { } index:
                            await SendScreen(source.SetDisplay(index));
                            break;
                        case "accessRequest":
                            _ = AnswerAccessAsync(channel, name, session.Token);
                            break;
                        case "bye":
                            End(bye: false);
                            return;
                    }
                    // Unknown control kinds are ignored rather than ending the session.
                    continue;
                }
                if (kind == SecureChannel.Kind.Input && Json.Decode<InputEvent>(payload) is { } input && sink != null)
                {
                    // Reset never reaches the sink as an event; it only releases what is held.
                    if (input.Kind == InputEvent.Kinds.Reset) { sink.ReleaseAll(); continue; }
                    if (input.Kind == InputEvent.Kinds.Move) source?.PointerMoved();
                    sink.Handle(input);
                }
                else if (kind == SecureChannel.Kind.File) chat.Files?.Receive(payload);
                else if (kind == SecureChannel.Kind.Audio) chat.Voice?.Receive(payload);
            }
        }
        catch (Exception)
        {
            // A wrong code, a peer that left or a dropped link: the session, if any, ends here.
            End(bye: false);
            Relay.Close(ws);
        }
    }

    /// <summary>
    /// This runs apart from the receive loop so that input and screen keep flowing while the person
    /// decides. ct is the session token.
    /// </summary>
    async Task AnswerAccessAsync(SecureChannel channel, string peer, CancellationToken ct)
    {
        try
        {
            // This check is made after the answer, so a session that ended during the question
            // grants nothing.
            if (await platform.AskAccessAsync(peer, ct) && !ct.IsCancellationRequested)
            {
                var keys = platform.GrantAccess(peer);
                await channel.SendAsync(new ControlMessage
                {
                    Kind = "accessGranted", Access = Convert.ToBase64String(keys.Id), Key = Convert.ToBase64String(keys.Key),
                });
            }
            else await channel.SendAsync(new ControlMessage { Kind = "accessRefused", Reason = "La personne n'a pas accordé l'accès sans code." });
        }
        catch (Exception) { }   // the session ended meanwhile
    }

    /// <summary>Ends the session, pending or running, once; the registration loop then registers again.</summary>
    void End(bool bye, string? reason = null)
    {
        // Everything is taken and cleared under the gate, so a second call finds nothing and
        // returns. This makes End safe to call from several paths.
        SecureChannel? ending;
        CancellationTokenSource? session;
        IScreenSource? screen;
        IInputSink? input;
        Guid? rec;
        ChatSession? chat;
        lock (gate)
        {
            (ending, session, screen, input, rec, chat) = (channel, live, source, sink, record, Chat);
            if (ending == null && Current == null) return;
            (channel, live, source, sink, record) = (null, null, null, null, null);
            Current = null;
            Chat = null;
        }
        // Cancelling first ends the approval wait and the access question before the channel
        // closes.
        session?.Cancel();
        if (ending != null)
        {
            // The channel closes only after the bye send finishes, whatever its outcome.
            if (bye) _ = ending.SendAsync(new ControlMessage { Kind = "bye", Reason = reason }).ContinueWith(_ => ending.Close());
            else ending.Close();
        }
        // Held keys and buttons are released before the screen source is disposed.
        input?.ReleaseAll();
        screen?.Dispose();
        if (rec is { } id) history.End(id);
        chat?.Finish();
        Changed?.Invoke();
    }

    void Set(LinkState link)
    {
        // Changed fires on every call, even when the state is unchanged.
        Link = link;
        Changed?.Invoke();
    }
}
