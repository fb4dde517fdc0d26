using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.Core;

public sealed record FileNote(string Name, long Size);

public sealed class SessionRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Direction { get; init; } = "received";
    public string Peer { get; init; } = "";
    /// <summary>machineID of that peer if known</summary>
    [JsonPropertyName("machineID")]
    public string? MachineId { get; init; }
    public DateTime Started { get; init; } = DateTime.UtcNow;
    public DateTime? Ended { get; set; }
    public List<ChatMessage> Messages { get; init; } = [];
}

/// <summary>Persistent record of chat and file-transfer sessions (newest first), backed by a JSON file so it survives restarts.</summary>
public sealed class History
{
    public const int Limit = 500;
    private readonly object gate = new();
    private readonly List<SessionRecord> records = [];
    private readonly string? path;

    /// <summary>Fires whenever the record list changes (and is persisted).</summary>
    public event Action? Changed;

    /// <summary>
    /// A null path keeps the history in memory only; a file that is not valid JSON leaves the list
    /// empty.
    /// </summary>
    public History(string? path)
    {
        this.path = path;
        if (path is null || !File.Exists(path)) return;
        try
        {
            records = JsonSerializer.Deserialize<List<SessionRecord>>(File.ReadAllBytes(path), Json.Options) ?? [];
        }
        catch (JsonException) { }   // unreadable file: start fresh
    }

    /// <summary>
    /// A copy, with copies of the messages, so callers can enumerate it while sessions keep
    /// changing the list and adding messages.
    /// </summary>
    public IReadOnlyList<SessionRecord> Records
    {
        get
        {
            lock (gate)
                return records.Select(r => new SessionRecord
                {
                    Id = r.Id, Direction = r.Direction, Peer = r.Peer, MachineId = r.MachineId,
                    Started = r.Started, Ended = r.Ended, Messages = [.. r.Messages],
                }).ToList();
        }
    }

    public Guid Begin(string direction, string peer, string? machineId = null)
    {
        SessionRecord record = new() { Direction = direction, Peer = peer, MachineId = machineId };
        lock (gate)
        {
            // Inserting at the front keeps newest first, so trimming the tail drops the oldest:
            // with 500 records, a new one makes 501 and index 500 goes.
            records.Insert(0, record);
            if (records.Count > Limit)
                records.RemoveRange(Limit, records.Count - Limit);
        }
        Save();
        return record.Id;
    }

    /// <summary>
    /// A message for an unknown id is dropped, but a save and Changed still happen.
    /// </summary>
    public void Add(ChatMessage message, Guid id)
    {
        lock (gate)
        {
            SessionRecord? record = records.Find(r => r.Id == id);
            if (record is not null)
                record.Messages.Add(message);
        }
        Save();
    }

    public void End(Guid id)
    {
        lock (gate)
        {
            SessionRecord? record = records.Find(r => r.Id == id);
            // Only the first End stamps the time; repeat calls return without saving.
            if (record is null || record.Ended is not null) return;
            record.Ended = DateTime.UtcNow;
        }
        Save();
    }

    public void Clear()
    {
        lock (gate) records.Clear();
        Save();
    }

    private void Save()
    {
        if (path is not null)
        {
            try
            {
                // The write holds the lock too, so two saves never share the temp file and an
                // older snapshot never replaces a newer one.
                lock (gate)
                {
                    byte[] data = JsonSerializer.SerializeToUtf8Bytes(records, Json.Options);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // write to a temp file and swap, so a crash mid-write cannot corrupt the record
                    string temp = path + ".tmp";
                    File.WriteAllBytes(temp, data);
                    File.Move(temp, path, overwrite: true);
                }
            }
            catch (IOException) { } // a failed save loses nothing already in memory
        }
        // Raised even when there is no path or the write failed.
        Changed?.Invoke();
    }
}
