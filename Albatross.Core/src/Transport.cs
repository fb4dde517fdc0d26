using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Albatross.Core;

/// <summary>
/// Transport principal : WebSocket vers le relais.
/// </summary>
public static class Relay
{
	public const string DefaultHost = "relay.example";

	/// <summary>
	/// Hôte du relais réglé par l'utilisateur ; vide, on joint DefaultHost.
	/// </summary>
	public static string HostSetting { get; set; } = "";

	public static Uri Url(string path, IReadOnlyDictionary<string, string>? query = null)
	{
		var host = HostSetting.Trim();
		if (host.Length == 0) host = DefaultHost;
		var builder = new UriBuilder(host.Contains("://") ? host : "wss://" + host) { Path = path };
		if (query is { Count: > 0 })
			builder.Query = string.Join("&",
				query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
		return builder.Uri;
	}

	/// <summary>8 Mio, au-delà des 64 Kio par défaut de .NET : une image d'écran et ses métadonnées.</summary>
	public const int MaxMessage = 8 * 1024 * 1024;

	public static async Task<ClientWebSocket> ConnectAsync(
		string path, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
	{
		var socket = new ClientWebSocket();
		socket.Options.CollectHttpResponseDetails = true;   // le serveur motive son refus
		socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(TimeSpan.FromSeconds(30));
		try
		{
			await socket.ConnectAsync(Url(path, query), timeout.Token);
			return socket;
		}
		catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
		{
			var status = (int)socket.HttpStatusCode;
			socket.Dispose();
			throw new RelayRefusedException(status, ex);
		}
	}

	public static async Task<byte[]> ReceiveAsync(WebSocket socket, CancellationToken ct = default)
	{
		var buffer = new byte[64 * 1024];
		using var stream = new MemoryStream();
		WebSocketReceiveResult result;
		do
		{
			try
			{
				result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
			}
			catch (WebSocketException ex)   // chute nette du relais — un message, pas un plantage
			{
				throw new ChannelClosedException(socket.CloseStatusDescription, ex);
			}
			if (result.MessageType == WebSocketMessageType.Close)
				throw new ChannelClosedException(result.CloseStatusDescription ?? socket.CloseStatusDescription);
			stream.Write(buffer, 0, result.Count);
			if (stream.Length > MaxMessage) throw new ChannelClosedException("message trop grand");
		}
		while (!result.EndOfMessage);
		return stream.ToArray();
	}

	public static Task SendTextAsync(WebSocket socket, string text, CancellationToken ct = default)
		=> socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, ct);

	/// <summary>
	/// Ferme sans bloquer l'interface : un CloseAsync attend l'état Open et reste coincé si le
	/// socket n'en a jamais eu, ou si le relais ne répond plus. On passe pour un abandon.
	/// </summary>
	public static void Close(WebSocket socket, WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure, string reason = "")
	{
		if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived)
		{
			socket.Abort();
			return;
		}
		// La description d'un close voyage dans un cadre : ≤ 123 octets UTF-8. Loc.L produit du
		// français accentué (2 o./car.) : au-delà, l'envoi jette ("Le message ne doit
		// pas dépasser 123 octets lorsqu'il est encodé en UTF-8."). On coupe donc à 120 octets
		// et on retire le caractère tronqué.
		var wire = Encoding.UTF8.GetBytes(reason);
		if (wire.Length > 120) reason = Encoding.UTF8.GetString(wire, 0, 120).TrimEnd('�');
		_ = socket.CloseOutputAsync(status, reason, CancellationToken.None).ContinueWith(_ => socket.Dispose());
	}

	public sealed record Presence(bool Online, string Platform);

	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>Présence des identifiants donnés — GET /presence sur le relais. Silencieux : null en cas d'échec.</summary>
	public static async Task<Dictionary<string, Presence>?> PresenceAsync(IEnumerable<string> ids)
	{
		var builder = new UriBuilder(Url("/presence", new Dictionary<string, string> { ["ids"] = string.Join(",", ids) }));
		builder.Scheme = builder.Scheme == "ws" ? "http" : "https";
		try
		{
			return JsonSerializer.Deserialize<Dictionary<string, Presence>>(await Http.GetStringAsync(builder.Uri), Json.Options);
		}
		catch { return null; }
	}

	/// <summary>Lecture humaine d'un id de 9 chiffres (111 111 111). Tout autre jeton passe tel quel.</summary>
	public static string FormatId(string id)
	{
		var digits = new string(id.Where(char.IsDigit).ToArray());
		return digits.Length == 9 ? $"{digits[..3]} {digits[3..6]} {digits[6..]}" : id;
	}
}

/// <summary>Le relais refuse la connexion ; Status porte le code HTTP.</summary>
public sealed class RelayRefusedException(int status, Exception cause)
	: Exception($"La connexion est refusée ({status})", cause) { public int Status { get; } = status; }

public sealed class ChannelClosedException(string? reason, Exception? inner = null)
	: Exception(string.IsNullOrEmpty(reason) ? Loc.L("La connexion a été coupée.") : Loc.PeerText(reason), inner);
