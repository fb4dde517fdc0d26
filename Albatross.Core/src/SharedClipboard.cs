/*
 * Keeps local and peer clipboard text in step through "clipboard" control messages on a
 * SecureChannel. A timer reads the clipboard's sequence number every 500 ms and sends the text
 * only when that number has changed. Handle writes incoming text and records the resulting number
 * and text so it is not sent back. Shared state is guarded by gate, and after Stop, polls, sends
 * and incoming writes do nothing.
 */
using System.Threading.Channels;

namespace Albatross.Core;

/// <summary>Copier-coller partagés en texte seul, sur invitation et avec la session.</summary>
public sealed class SharedClipboard : IDisposable
{
    public const string Feature = "clipboard";
    public const int MaxLength = 1_000_000;

    /// <summary>
    /// While this is null, Start returns null and Features leaves out "clipboard".
    /// </summary>
    public static IClipboardAccess? Access { get; set; }

    private readonly SecureChannel channel;
    private readonly IClipboardAccess access;
    private readonly System.Threading.Timer timer;
    private uint sequence;
    /// <summary>
    /// Text most recently sent or received; Send skips text equal to it, which stops the same text
    /// bouncing between peers.
    /// </summary>
    private string? last;
    private bool stopped;
    private readonly object gate = new();

    public static SharedClipboard? Start(SecureChannel channel, bool sendCurrent)
    {
        var clipboard = Access;
        return clipboard is null ? null : new SharedClipboard(channel, clipboard, sendCurrent);
    }

    private SharedClipboard(SecureChannel channel, IClipboardAccess access, bool sendCurrent)
    {
        this.channel = channel;
        this.access = access;
        sequence = access.Sequence;
        if (sendCurrent) Send();
        // Interroger le numéro du presse-papiers ne saisit pas son texte.
        timer = new System.Threading.Timer(_ => Poll(), null, 500, 500);
    }

    public bool Handle(ControlMessage message)
    {
        if (message.Kind != Feature) return false;
        var incoming = message.Text;
        // Empty or over-1,000,000-character text is consumed but ignored.
        if (incoming is null || incoming.Length == 0 || incoming.Length > MaxLength) return true;
        lock (gate)
        {
            if (stopped) return true;
            last = incoming;
            // A failed write is dropped and leaves sequence unchanged.
            try { access.SetText(incoming); } catch { return true; }
            // Taking the number after this side's own write keeps Poll from treating it as a local
            // copy.
            sequence = access.Sequence;
        }
        return true;
    }

    public void Stop()
    {
        lock (gate) stopped = true;
        timer.Dispose();
    }

    public void Dispose() => Stop();

    private void Poll()
    {
        lock (gate)
        {
            if (stopped || access.Sequence == sequence) return;
            sequence = access.Sequence;
        }
        // The clipboard is read outside gate; Send checks stopped again before sending.
        Send();
    }

    private void Send()
    {
        string? text;
        try { text = access.GetText(); } catch { return; }
        lock (gate)
        {
            if (stopped || text is null || text.Length == 0 || text.Length > MaxLength || text == last)
                return;
            last = text;
        }
        // Sent without awaiting, so a failed send goes unnoticed here.
        _ = channel.SendAsync(new ControlMessage { Kind = Feature, Text = text });
    }
}

public static class Features
{
    /// <summary>
    /// Peers are offered clipboard sharing only when clipboard access has been registered.
    /// </summary>
    public static string[] Supported => SharedClipboard.Access is null
        ? ["files", "voice"]
        : ["files", "voice", "clipboard"];
}
