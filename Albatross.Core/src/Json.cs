using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albatross.Core;

/// <summary>Options JSON partagées — camelCase comme le serveur navigateur.</summary>
public static class Json
{
	public static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,   // les messages voyagent en camelCase sur le fil
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

	/// <summary>
	/// Returns null for malformed JSON and for a literal null payload alike, so callers must check
	/// before use.
	/// </summary>
	public static T? Decode<T>(ReadOnlySpan<byte> data) where T : class
	{
		try
		{
			return JsonSerializer.Deserialize<T>(data, Options);
		}
		catch (JsonException)
		{
			return null;     // champ malformé : le message est écarté, pas le lien
		}
	}
}
