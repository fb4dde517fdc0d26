using System;
using System.Collections.Generic;
using System.Linq;

namespace Albatross.Core;

/// <summary>Chat handling for one connected session.</summary>
public sealed class ChatSession(string peer, Guid recordId, History history, Action<string> send)
{
    public const int MaxLength = 2000;
    private readonly List<ChatMessage> messages = [];
    private readonly Dictionary<Guid, TransferStatus> transfers = [];

    public string Peer { get; } = peer;
    public Guid RecordId { get; } = recordId;
    public bool Ended { get; private set; }
    /// <summary>
    /// A copy taken under the lock, safe to enumerate while messages arrive.
    /// </summary>
    public IReadOnlyList<ChatMessage> Messages { get { lock (messages) return [.. messages]; } }
    /// <summary>Raised for each message that applied (sent or received).</summary>
    public event Action<ChatMessage>? MessageAdded;
    public event Action? Finished;
    /// <summary>The call opened on this session, if any.</summary>
    public VoiceCall? Voice { get; set; }

    public CallState Call { get; private set; }
    /// <summary>Whether our microphone is muted in the call.</summary>
    public bool Muted { get; private set; }
    /// <summary>The last line from the call, such as why it could not start. Cleared when a new one starts.</summary>
    public string? CallMessage { get; private set; }
    /// <summary>True when the change asks the user's attention: an incoming request rang.</summary>
    public event Action<bool>? CallChanged;

    /// <summary>
    /// Muted falls back to false unless given. Any state but Idle clears the notice, so a notice
    /// set by CallNotice lasts only while the call stays Idle.
    /// </summary>
    public void SetCall(CallState state, bool muted = false, bool ringing = false)
    {
        Call = state;
        Muted = muted;
        if (state != CallState.Idle) CallMessage = null;
        CallChanged?.Invoke(ringing);
    }

    public void CallNotice(string text)
    {
        CallMessage = text;
        CallChanged?.Invoke(false);
    }
    /// <summary>The file transfers end of this session, if it carries any.</summary>
    public FileTransfers? Files { get; set; }
    /// <summary>The shared clipboard end of this session, if it carries one.</summary>
    public SharedClipboard? Clipboard { get; set; }
    public event Action<Guid, TransferStatus>? TransferChanged;

    public TransferStatus? Transfer(Guid id) { lock (transfers) return transfers.GetValueOrDefault(id); }

    /// <summary>A file offered in this session, by us or the peer; added to the chat log as a file note.</summary>
    public void AddFile(Guid id, bool mine, string name, long size, TransferStatus status)
    {
        // The status is stored before the note is appended, so MessageAdded handlers can already
        // read it through Transfer, keyed by the same id as the message.
        lock (transfers) transfers[id] = status;
        Append(new ChatMessage(mine, "📎 " + name) { Id = id, File = new FileNote(name, size) });
    }

    public void SetTransfer(Guid id, TransferStatus status)
    {
        lock (transfers) transfers[id] = status;
        TransferChanged?.Invoke(id, status);
    }

    /// <summary>Every transfer still waiting fails with the given reason.</summary>
    public void FailUnfinished(string reason)
    {
        // The ids are copied under the lock so the dictionary is not walked while SetTransfer
        // changes it, and so the handlers run outside the lock.
        List<Guid> pending;
        lock (transfers)
            pending = [.. transfers.Where(t => t.Value.State is TransferState.Waiting or TransferState.Receiving or TransferState.Sending).Select(t => t.Key)];
        foreach (Guid id in pending)
            SetTransfer(id, new TransferStatus(TransferState.Failed, 0, null, reason));
    }

    /// <summary>A message from us.</summary>
    public void Say(string text)
    {
        text = Clean(text);
        // Text that is only whitespace is dropped, and once Finish has run nothing is sent.
        if (text.Length == 0 || Ended) return;
        // The message is logged and shown before it is handed to send.
        Append(new ChatMessage(true, text));
        send(text);
    }

    /// <summary>A message from the peer.</summary>
    public void Received(string text)
    {
        text = Clean(text);
        if (text.Length > 0) Append(new ChatMessage(false, text));
    }

    public void Finish()
    {
        // The parts are stopped before Ended is set and Finished is raised.
        Files?.Stop();
        Voice?.Stop();
        Clipboard?.Stop();
        Ended = true;
        Finished?.Invoke();
    }

    private void Append(ChatMessage message)
    {
        lock (messages) messages.Add(message);
        history.Add(message, RecordId);
        MessageAdded?.Invoke(message);
    }

    /// <summary>
    /// Trims first, then cuts to MaxLength: 2500 characters keep the first 2000.
    /// </summary>
    private static string Clean(string text)
    {
        text = text.Trim();
        return text.Length <= MaxLength ? text : text[..MaxLength];
    }
}
