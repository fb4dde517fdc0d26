/*
 * Moves files both ways over the secure channel and mirrors each transfer's progress into the chat
 * session. An outgoing file is announced with a fileOffer control message, then streamed as binary
 * frames that each start with the 16-byte big-endian transfer id, then closed with fileDone.
 * Incoming files are written to a temp .part file per id and moved into the downloads or desktop
 * folder on fileDone. Handle takes the control messages, Receive takes the binary frames, and Stop
 * ends everything. One lock guards the queue, the cancel set, the incoming map and both flags.
 */
namespace Albatross.Core;

/// <summary>Transferts de fichiers en arrière-plan.</summary>
public sealed class FileTransfers(SecureChannel channel, ChatSession chat)
{
	public const string Feature = "files";
	/// <summary>
	/// 256 KiB of payload per frame, so a frame holds at most 262160 bytes with its id.
	/// </summary>
	public const int ChunkSize = 262144;
	/// <summary>
	/// 10 GiB, that is 10737418240 bytes, checked both before sending and on each offer.
	/// </summary>
	public const long MaxSize = 10L * 1024 * 1024 * 1024;

	/// <summary>
	/// No lock body awaits or sends on the channel.
	/// </summary>
	private readonly object _gate = new();
	private readonly Queue<Outgoing> _pending = [];
	/// <summary>
	/// Filled by peer cancels. SendAsync checks it before each chunk, so a cancelled outgoing file
	/// stops.
	/// </summary>
	private readonly HashSet<Guid> _cancelled = [];
	private readonly Dictionary<Guid, Incoming> _incoming = [];
	// les fichiers s'envoient l'un après l'autre. Attention c'est pas en //, mais bon :)
	private bool _pumping;
	/// <summary>
	/// Set once by Stop and never cleared; later sends, offers and frames are turned away.
	/// </summary>
	private bool _stopped;

	public static string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
	public static string DesktopFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

	private sealed record Outgoing(Guid Id, string Path, long Size, bool Desktop);

	private sealed class Incoming(FileStream stream, string temp, string name, long size, bool desktop)
	{
		public bool Desktop { get; } = desktop;
		public FileStream Stream { get; } = stream;
		public string Temp { get; } = temp;
		public string Name { get; } = name;
		public long Size { get; } = size;
		/// <summary>
		/// Bytes written so far, compared to Size on each chunk and again on fileDone.
		/// </summary>
		public long Received { get; set; }
	}

	public void Send(string path, bool desktop = false)
	{
		var name = Path.GetFileName(path);

		if (!File.Exists(path))
		{
			chat.AddFile(Guid.NewGuid(), true, name, 0, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Seuls les fichiers s'envoient (pas les dossiers).")));
			return;
		}

		var size = new FileInfo(path).Length;
		var id = Guid.NewGuid();

		if (size > MaxSize)
		{
			chat.AddFile(id, true, name, size, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Fichier trop volumineux (10 Go au plus).")));
			return;
		}
		// The Waiting entry appears at once, even while another file is still being pumped.
		chat.AddFile(id, true, name, size, new TransferStatus(TransferState.Waiting));

		lock (_gate)
		{
			// After Stop the file is never queued, so it fails as Stop failed the others.
			if (_stopped)
			{
				chat.SetTransfer(id, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Session terminée.")));
				return;
			}
			_pending.Enqueue(new Outgoing(id, path, size, desktop));

			// A running pump will pick this item up. Only the caller that flips the flag to true
			// starts a pump, and it does so outside the lock.
			if (_pumping) return;
			_pumping = true;
		}

		_ = Task.Run(PumpAsync);
	}

	private async Task PumpAsync()
	{
		while (true)
		{
			Outgoing item;
			lock (_gate)
			{
				// The flag is cleared in the same locked step that sees the empty queue, so a Send
				// that enqueues just afterwards sees false and starts a new pump.
				if (_stopped || _pending.Count == 0)
				{
					_pumping = false;
					return;
				}
				item = _pending.Dequeue();
			}

			// Awaited, so files go strictly one after another.
			await SendAsync(item);
		}
	}

	private async Task SendAsync(Outgoing item)
	{
		try
		{
			await using var stream = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkSize, true);

			await channel.SendAsync(new ControlMessage {
				Kind = "fileOffer",
				File = item.Id.ToString(),
				Name = Path.GetFileName(item.Path),
				Size = item.Size,
				Place = item.Desktop ? "desktop" : null,
			});

			// Bytes 0 to 15 hold the id, written once and reused for every chunk. A 600000-byte
			// file goes as 262144, 262144 and 75712 bytes.
			var buffer = new byte[16 + ChunkSize];
			item.Id.TryWriteBytes(buffer.AsSpan(0, 16), bigEndian: true, out _); 
			long sent = 0;

			chat.SetTransfer(item.Id, new TransferStatus(TransferState.Sending, 0));

			while (sent < item.Size)
			{
				// Stop or a peer cancel ends the send within one chunk. Returning here leaves the
				// status that Stop or Handle set.
				lock (_gate)
					if (_stopped || _cancelled.Contains(item.Id)) return;
				var read = await stream.ReadAsync(buffer.AsMemory(16, ChunkSize));
				// A file that shrank stops reads early, and one that grew can push sent past Size;
				// either way the check after the loop throws.
				if (read == 0) break;
				await channel.SendAsync(SecureChannel.Kind.File, buffer.AsMemory(0, 16 + read));

				sent += read;
				chat.SetTransfer(item.Id, new TransferStatus(TransferState.Sending, (double)sent / Math.Max(item.Size, 1)));
			}

			if (sent != item.Size) throw new IOException(Loc.L("Fichier modifié pendant l'envoi."));

			await channel.SendAsync(new ControlMessage { Kind = "fileDone", File = item.Id.ToString() });
			chat.SetTransfer(item.Id, new TransferStatus(TransferState.Sent, 1));
		}
		catch (Exception ex)
		{
			// After Stop, no cancel is sent and the status is left as it is.
			lock (_gate) if (_stopped) return;
			// Best effort: a failed cancel is swallowed so the failure status is still shown.
			try { await channel.SendAsync(new ControlMessage { Kind = "fileCancel", File = item.Id.ToString(), Reason = "Envoi interrompu." }); } catch { }
			chat.SetTransfer(item.Id, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Envoi impossible : {0}", ex.Message)));
		}
	}

	/// <summary>
	/// Returns false only for kinds this class does not own, and true for every kind it owns, even
	/// with a bad id or after Stop.
	/// </summary>
	public bool Handle(ControlMessage message)
	{
		switch (message.Kind)
		{
			case "fileOffer": case "fileDone": case "fileCancel":
				break;
			default: 
				return false;
		}
		if (!Guid.TryParse(message.File, out var id)) return true;
		lock (_gate)
			if (_stopped) return true;

		switch (message.Kind)
		{
			case "fileOffer":
				// A missing size becomes -1, which Offer refuses.
				Offer(id, message.Name ?? "", message.Size ?? -1, message.Place == "desktop");
				break;

			case "fileDone":
				Done(id);
				break;

			// fileCancel applies both ways: it stops an outgoing send and drops any partial
			// incoming file.
			default:
				Incoming? item;
				lock (_gate)
				{
					_cancelled.Add(id);
					_incoming.Remove(id, out item);
				}
				if (item is not null) Discard(item);
				chat.SetTransfer(id, new TransferStatus(TransferState.Cancelled, 0, null, message.Reason is not null ? Loc.PeerText(message.Reason) : Loc.L("Transfert annulé par l'autre appareil.")));
				break;
		}
		return true;
	}

	/// <summary>
	/// The sender's name is sanitized first, and the temp path is derived from the id alone.
	/// </summary>
	private void Offer(Guid id, string raw, long size, bool desktop)
	{
		var name = SafeName(raw);
		if (size < 0 || size > MaxSize)
		{
			Refuse(id, name, size, Loc.L("Fichier trop volumineux (10 Go au plus)."));
			return;
		}

		var temp = Path.Combine(Path.GetTempPath(), $"Albatross-{id}.part");
		FileStream stream;
		try { stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None); }
		catch (Exception) {
			Refuse(id, name, size, Loc.L("Impossible d'écrire le fichier sur cet appareil."));
			return;
		}

		lock (_gate)
		{
			// For an id already receiving, the first entry is kept and the new stream is closed.
			if (_incoming.ContainsKey(id))
			{
				stream.Dispose();
				return;
			}
			// Stop has already closed and deleted the others; nothing would close this one.
			if (_stopped)
			{
				Discard(new Incoming(stream, temp, name, size, desktop));
				return;
			}
			_incoming[id] = new Incoming(stream, temp, name, size, desktop);
		}
		chat.AddFile(id, false, name, size, new TransferStatus(TransferState.Receiving, 0));
	}

	public void Receive(byte[] data)
	{
		// Frames too short to hold an id are ignored. Frames for ids that are unknown, finished or
		// cancelled are dropped silently.
		if (data.Length < 16) return;
		var id = new Guid(data.AsSpan(0, 16), bigEndian: true);

		Incoming? item;
		lock (_gate)
			if (_stopped || !_incoming.TryGetValue(id, out item)) return;
		
		var count = data.Length - 16;

		try
		{
			// With Size 1000 and Received 900, a 200-byte chunk makes 1100, so the transfer goes
			// to the failure path.
			if (item.Received + count > item.Size) throw new IOException();
			item.Stream.Write(data, 16, count);
			item.Received += count;

			chat.SetTransfer(id, new TransferStatus(TransferState.Receiving, (double)item.Received / Math.Max(item.Size, 1)));
		}
		catch (Exception)
		{
			// Removing the id first makes later frames for it get ignored.
			lock (_gate) _incoming.Remove(id);
			Discard(item);
			_ = channel.SendAsync(new ControlMessage {
				Kind = "fileCancel",
				File = id.ToString(),
				Reason = "Réception interrompue.",
			});
			chat.SetTransfer(id, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Impossible d'écrire le fichier sur cet appareil.")));
		}
	}

	private void Done(Guid id)
	{
		Incoming? item;

		// Removing the id first drops any chunks that arrive late. The stream must be closed
		// before the temp file can be moved.
		lock (_gate) _incoming.Remove(id, out item);
		if (item is null) return;

		item.Stream.Dispose();

		if (item.Received != item.Size)
		{
			Discard(item);
			chat.SetTransfer(id, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Fichier incomplet.")));
			return;
		}

		try
		{
			var folder = item.Desktop ? DesktopFolder : Folder;
			Directory.CreateDirectory(folder);
			// Keeps an existing file from being overwritten.
			var destination = Unique(Path.Combine(folder, item.Name));
			File.Move(item.Temp, destination);
			chat.SetTransfer(id, new TransferStatus(TransferState.Received, 1, destination));
		}
		catch (Exception ex)
		{
			Discard(item);
			chat.SetTransfer(id, new TransferStatus(TransferState.Failed, 0, null, Loc.L("Impossible de ranger le fichier : {0}", ex.Message)));
		}
	}

	private void Refuse(Guid id, string name, long size, string reason)
	{
		// The size is clamped so that -1 shows as 0. The peer gets fixed text, while the local
		// reason is shown only here.
		chat.AddFile(id, false, name, Math.Max(size, 0), new TransferStatus(TransferState.Failed, 0, null, reason));
		_ = channel.SendAsync(new ControlMessage { Kind = "fileCancel", File = id.ToString(), Reason = "Fichier refusé par l'autre appareil." });
	}

	public void Stop()
	{
		List<Incoming> items;

		// Entries are copied under the lock and discarded outside it, since Discard does file I/O.
		// The pump sees the flag at its next check.
		lock (_gate)
		{
			if (_stopped) return;
			_stopped = true;

			items = new(_incoming.Values.Count);
			foreach (var item in _incoming.Values)
				items.Add(item);

			_pending.Clear();
			_incoming.Clear();
		}
		foreach (var item in items) Discard(item);
		chat.FailUnfinished(Loc.L("Session terminée."));
	}

	private static void Discard(Incoming item)
	{
		// Errors are swallowed so cleanup never throws into its callers.
		try { item.Stream.Dispose(); File.Delete(item.Temp); }
		catch { }
	}

	/// <summary>Le nom est imposé par l'expéditeur : on ne sort jamais du dossier, pour n'importe quel système d'exploitation.</summary>
	public static string SafeName(string raw)
	{
		// For "../x/ report.txt. " only the last segment is kept, which becomes "report.txt". A
		// name like ".bashrc" becomes "_.bashrc", an empty name gets the localized default, and
		// names are cut to 200 characters.
		var name = raw.Split('/', '\\', ':').LastOrDefault()?.Trim() ?? "";
		foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
		name = name.TrimEnd('.', ' ');
		if (name.StartsWith('.')) name = "_" + name;
		return name.Length == 0
			? Loc.L("Fichier")
			: name.Length <= 200 ? name : name[..200];
	}

	public static string Unique(string path)
	{
		if (!File.Exists(path)) return path;

		var folder = Path.GetDirectoryName(path)!;
		var stem = Path.GetFileNameWithoutExtension(path);
		var extension = Path.GetExtension(path);
		// If "a.txt" exists, this tries "a (2).txt", then "a (3).txt", and so on until a free name
		// is found.
		for (var n = 2; ; n++)
		{
			var candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
			if (!File.Exists(candidate)) return candidate;
		}
	}
}
