/*
 * Runs a voice call over an existing SecureChannel, keeping the call state in ChatSession and
 * reading or changing it under gate. A local Start either sends "callRequest" or answers a ringing
 * call. The peer's "callRequest" makes this side ring, "callAccepted" starts audio on the caller,
 * and "callEnd" returns to idle. Begin opens the audio device, queues captured frames and starts a
 * task that sends them as Audio messages. Receive plays incoming frames only while the call is
 * active, and End releases the device and queue.
 */
using System.Threading.Channels;

namespace Albatross.Core;

/// <summary>Appel voix à voix sur un côté de session relayé, en ChaCha20 sous le code partagé.</summary>
public sealed class VoiceCall
{
    public const string Feature = "voice";

    /// <summary>
    /// A factory given a callback for captured frames; when it is null, Begin fails and the call
    /// ends.
    /// </summary>
    public static Func<Action<byte[]>, IAudioDevice>? OpenAudio { get; set; }

    private readonly SecureChannel channel;
    private readonly ChatSession chat;
    private readonly object gate = new();
    private IAudioDevice? audio;
    private Channel<byte[]>? frames;

    public VoiceCall(SecureChannel channel, ChatSession chat)
    {
        this.channel = channel;
        this.chat = chat;
    }

    public void Start()
    {
        bool answering;
        lock (gate)
        {
            // Start answers while ringing, calls from idle, and otherwise does nothing.
            answering = chat.Call == CallState.Ringing;
            if (!answering)
            {
                if (chat.Call != CallState.Idle) return;
                chat.SetCall(CallState.Calling);
            }
        }
        if (answering) Accept();
        else Send(new ControlMessage { Kind = "callRequest" });
    }

    public void Accept()
    {
        lock (gate) if (chat.Call != CallState.Ringing) return;
        Begin(answering: true);
    }

    public void HangUp(string? reason = null)
    {
        lock (gate) if (chat.Call == CallState.Idle) return;
        // Tells the peer first, then ends locally.
        Send(new ControlMessage { Kind = "callEnd", Reason = reason });
        End();
    }

    public void ToggleMute()
    {
        lock (gate)
        {
            if (chat.Call != CallState.Active || audio is null) return;
            audio.Muted = !audio.Muted;
            chat.SetCall(CallState.Active, audio.Muted);
        }
    }

    public bool Handle(ControlMessage message)
    {
        switch (message.Kind)
        {
            case "callRequest":
                CallState current;
                lock (gate)
                {
                    current = chat.Call;
                    // If both sides called at once, the incoming request counts as acceptance.
                    // Both sides reach Active, and the "callAccepted" each then sends is ignored
                    // because neither is still Calling.
                    if (current == CallState.Idle) chat.SetCall(CallState.Ringing, ringing: true);
                }
                if (current == CallState.Calling) Begin(answering: true);
                return true;
            case "callAccepted":
                // Acceptance counts only while this side is still calling.
                lock (gate) if (chat.Call != CallState.Calling) return true;
                Begin(false);
                return true;
            case "callEnd":
                CallState previous;
                lock (gate)
                {
                    if (chat.Call == CallState.Idle) return true;
                    previous = chat.Call;
                }
                End();
                // The notice appears only when the peer ended a call that was never answered,
                // using the peer's reason when given.
                if (previous == CallState.Calling)
                    chat.CallNotice(message.Reason is { } r ? Loc.PeerText(r) : Loc.L("Appel refusé ou terminé."));
                return true;
            default:
                return false;
        }
    }

    public void Receive(byte[] data)
    {
        IAudioDevice? device;
        // Frames that arrive outside an active call are dropped.
        lock (gate) device = chat.Call == CallState.Active ? audio : null;
        device?.Play(data);
    }

    public void Stop()
    {
        lock (gate) if (chat.Call == CallState.Idle) return;
        End();
    }

    /// <summary>
    /// The device opens before gate is taken. The queue holds 50 frames, and when it is full the
    /// oldest is dropped, so the backlog stays bounded.
    /// </summary>
    private void Begin(bool answering)
    {
        // Sur un lien lent, un moteur ne doit pas accumuler du retard.
        var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(50)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        IAudioDevice device;
        try
        {
            var open = OpenAudio ?? throw new InvalidOperationException();
            device = open(frame => queue.Writer.TryWrite(frame));
        }
        catch (Exception exception)
        {
            // On failure the peer is told, the call ends, and the local notice includes the
            // exception message.
            Send(new ControlMessage { Kind = "callEnd", Reason = "Le son n'a pas pu démarrer de l'autre côté." });
            End();
            chat.CallNotice(Loc.L("Le micro ou le haut-parleur n'a pas pu démarrer : {0}. Vérifie Paramètres › Confidentialité › Microphone.", exception.Message));
            return;
        }

        lock (gate)
        {
            // Rechecks the state, since the call may have ended while the device was opening; a
            // late device is disposed.
            if (chat.Call != CallState.Calling && chat.Call != CallState.Ringing)
            {
                device.Dispose();
                return;
            }
            audio = device;
            frames = queue;
            chat.SetCall(CallState.Active);
        }

        // Runs until End completes the queue, and stops at the first failed send.
        _ = Task.Run(async () =>
        {
            await foreach (var frame in queue.Reader.ReadAllAsync())
            {
                try { await channel.SendAsync(SecureChannel.Kind.Audio, frame); }
                catch { return; }
            }
        });

        // The answerer sends acceptance only after its own audio has started.
        if (answering) Send(new ControlMessage { Kind = "callAccepted" });
    }

    private void End()
    {
        IAudioDevice? device;
        lock (gate)
        {
            device = audio;
            audio = null;
            // Completing the writer ends the sender task once it has read the remaining frames.
            frames?.Writer.TryComplete();
            frames = null;
            chat.SetCall(CallState.Idle);
        }
        // Disposed outside gate, after the state is already idle.
        device?.Dispose();
    }

    /// <summary>
    /// Swallows send failures so that a faulted task is not left unobserved.
    /// </summary>
    private void Send(ControlMessage message) =>
        channel.SendAsync(message).ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
}
