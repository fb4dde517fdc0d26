/*
 * Sets up an encrypted, authenticated channel between a host and a controller over a WebSocket
 * relay, then seals and opens typed messages on it. OpenAsync exchanges fresh X25519 public keys
 * in a hello message that may carry an access id. It mixes the shared secret with a salt taken
 * from either the session code or an access key. HKDF then derives two directional keys and a
 * confirmation key, all bound to both public keys. Each side proves it holds the same keys before
 * the channel is returned. SendAsync and ReceiveAsync then use a per-direction counter as the
 * nonce, so messages must be opened in the order they were sealed.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Albatross.Core;

/// <summary>Canal chiffré de bout en bout au-dessus du relais, en X25519 puis ChaCha20-Poly1305.</summary>
public sealed class SecureChannel
{
    /// <summary>
    /// The kind travels as the first plaintext byte of every message, and ReceiveAsync rejects any
    /// byte that is not one of these values.
    /// </summary>
    public enum Kind : byte
    {
        Control = 1,
        Video = 2,
        Input = 3,
        File = 4,
        Audio = 5,
    }

    public enum Role
    {
        Host = 0,
        Controller = 1,
    }

    private const byte Version = 1;
    private const byte AccessVersion = 2;

    private readonly WebSocket socket;
    private readonly byte[] sendKey;
    private readonly byte[] receiveKey;
    /// <summary>
    /// Number of messages sealed with sendKey, which is also the nonce of the next one.
    /// </summary>
    private ulong sent;
    /// <summary>
    /// Nonce expected for the next incoming message; it moves only after a message passes every
    /// check.
    /// </summary>
    private ulong received;
    /// <summary>
    /// Serializes senders so that nonce order matches the order in which messages reach the socket.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);

    /// <summary>
    /// On the host, the access id the controller presented; on the controller, and in code-only
    /// sessions, it is null.
    /// </summary>
    public byte[]? Access { get; }

    private SecureChannel(WebSocket socket, byte[] sendKey, byte[] receiveKey, byte[]? access)
    {
        Access = access;
        this.socket = socket;
        this.sendKey = sendKey;
        this.receiveKey = receiveKey;
    }

    /// <summary>
    /// Uppercases the code and keeps only letters and digits, so "ab-12 c" becomes "AB12C" and
    /// gives the same salt.
    /// </summary>
    public static string Normalize(string code) =>
        new(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static Task<SecureChannel> OpenAsync(WebSocket socket, Role role, string? code, CancellationToken ct = default) =>
        OpenAsync(socket, role, code, null, null, ct);

    public static async Task<SecureChannel> OpenAsync(WebSocket socket, Role role, string? code,
        AccessKey? access, Func<byte[], byte[]?>? trusted, CancellationToken ct = default)
    {
        var random = new SecureRandom();
        var mine = new X25519PrivateKeyParameters(random);
        var minePublic = mine.GeneratePublicKey().GetEncoded();
        // A version 1 hello is 1 + 32 bytes; version 2 appends the access id after the public key.
        var hello = access is null
            ? Concat(new[] { Version }, minePublic)
            : Concat(new[] { AccessVersion }, minePublic, access.Id);
        await socket.SendAsync(new ArraySegment<byte>(hello), WebSocketMessageType.Binary, true, ct);

        var peer = await Relay.ReceiveAsync(socket, ct);
        AccessKey? used = null;
        if (role == Role.Controller)
        {
            // A controller accepts only a 33-byte version 1 hello and salts with its own access
            // key when it has one.
            if (peer.Length != 33 || peer[0] != Version) throw new ProtocolException();
            used = access;
        }
        else if (peer.Length == 49 && peer[0] == AccessVersion)
        {
            // A 49-byte version 2 hello carries a 16-byte id. When trusted is null or returns
            // null, a random 32-byte key is used instead, so the confirmation cannot match and the
            // handshake ends in BadCodeException.
            var id = peer[33..];
            used = new AccessKey(id, trusted?.Invoke(id) ?? RandomNumberGenerator.GetBytes(32));
        }
        else if (peer.Length != 33 || peer[0] != Version)
        {
            throw new ProtocolException();
        }

        var peerPublic = peer[1..33];
        var agreement = new X25519Agreement();
        agreement.Init(mine);
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublic), shared, 0);

        // Ordering the keys by role gives both sides the same transcript whichever side computes
        // it.
        var hostPublic = role == Role.Host ? minePublic : peerPublic;
        var controllerPublic = role == Role.Host ? peerPublic : minePublic;

        byte[] transcript, salt;
        if (used is not null)
        {
            transcript = Concat(Encoding.UTF8.GetBytes("albatross/2"), hostPublic, controllerPublic, used.Id);
            salt = SHA256.HashData(Concat(Encoding.UTF8.GetBytes("albatross/access"), used.Key));
        }
        else
        {
            transcript = Concat(Encoding.UTF8.GetBytes("albatross/1"), hostPublic, controllerPublic);
            // Without an access key the code is required, and a null code throws
            // ProtocolException.
            salt = SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(code ?? throw new ProtocolException())));
        }

        var material = new KeyMaterial(shared, salt, transcript);
        // Separate keys per direction keep the two counters from ever reusing a nonce under one
        // key.
        var toController = DeriveKey("host>controller", material);
        var toHost = DeriveKey("controller>host", material);
        var confirm = DeriveKey("confirm", material);

        var ownRole = role == Role.Host ? "host" : "controller";
        var otherRole = role == Role.Host ? "controller" : "host";
        // Each side sends an HMAC of its own role and expects one of the other role, so a proof
        // echoed back does not match; a wrong code or access key ends here.
        await socket.SendAsync(new ArraySegment<byte>(HMACSHA256.HashData(confirm, Encoding.UTF8.GetBytes(ownRole))),
            WebSocketMessageType.Binary, true, ct);
        var proof = await Relay.ReceiveAsync(socket, ct);
        var expected = HMACSHA256.HashData(confirm, Encoding.UTF8.GetBytes(otherRole));
        if (!CryptographicOperations.FixedTimeEquals(proof, expected)) throw new BadCodeException();

        // The host sends with toController and receives with toHost, and the controller does the
        // reverse.
        return role == Role.Host
            ? new SecureChannel(socket, toController, toHost, used?.Id)
            : new SecureChannel(socket, toHost, toController, null);
    }

    public async Task SendAsync(Kind kind, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        await sendLock.WaitAsync(ct);
        try
        {
            var plain = new byte[payload.Length + 1];
            plain[0] = (byte)kind;
            payload.Span.CopyTo(plain.AsSpan(1));
            var box = Seal(sendKey, sent, plain);
            sent++;
            await socket.SendAsync(new ArraySegment<byte>(box), WebSocketMessageType.Binary, true, ct);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task<(Kind Kind, byte[] Payload)> ReceiveAsync(CancellationToken ct = default)
    {
        var box = await Relay.ReceiveAsync(socket, ct);
        // 17 bytes is the 16-byte Poly1305 tag plus at least the kind byte.
        if (box.Length < 17) throw new ProtocolException();
        // A replayed, reordered or altered message fails authentication, because it is opened
        // under the expected counter's nonce.
        var plain = Open(receiveKey, received, box) ?? throw new ProtocolException();
        if (plain.Length == 0 || !Enum.IsDefined(typeof(Kind), plain[0])) throw new ProtocolException();
        received++;
        return ((Kind)plain[0], plain[1..]);
    }

    public Task SendAsync(ControlMessage message, CancellationToken ct = default) =>
        SendAsync(Kind.Control, Json.Encode(message), ct);

    /// <summary>
    /// Drops non-control messages and payloads that decode to null, so any other traffic read here
    /// is lost.
    /// </summary>
    public async Task<ControlMessage> ReceiveControlAsync(CancellationToken ct = default)
    {
        while (true)
        {
            var (kind, payload) = await ReceiveAsync(ct);
            if (kind != Kind.Control) continue;
            var message = Json.Decode<ControlMessage>(payload);
            if (message is not null) return message;
        }
    }

    public void Close(string reason = "") =>
        Relay.Close(socket, WebSocketCloseStatus.NormalClosure, reason);

    /// <summary>
    /// Four zero bytes, then the counter in big-endian order; counter 1 gives eleven zero bytes
    /// followed by 01.
    /// </summary>
    private static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    /// <summary>
    /// The output is the ciphertext followed by the 16-byte tag, so it is 16 bytes longer than
    /// plain.
    /// </summary>
    internal static byte[] Seal(byte[] key, ulong counter, byte[] plain)
    {
        var cipher = new ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, Nonce(counter)));
        var output = new byte[cipher.GetOutputSize(plain.Length)];
        var length = cipher.ProcessBytes(plain, 0, plain.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    /// <summary>
    /// Returns null instead of throwing when the tag does not verify.
    /// </summary>
    internal static byte[]? Open(byte[] key, ulong counter, byte[] box)
    {
        var cipher = new ChaCha20Poly1305();
        cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, Nonce(counter)));
        var output = new byte[cipher.GetOutputSize(box.Length)];
        try
        {
            var length = cipher.ProcessBytes(box, 0, box.Length, output, 0);
            cipher.DoFinal(output, length);
            return output;
        }
        catch (InvalidCipherTextException)
        {
            return null;
        }
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>
    /// HKDF takes the X25519 secret as input and the salt as salt. Its info is the transcript
    /// followed by the label, so each label yields an independent 32-byte key.
    /// </summary>
    private static byte[] DeriveKey(string label, in KeyMaterial material) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, material.Shared, 32, material.Salt,
            Concat(material.Transcript, Encoding.UTF8.GetBytes(label)));

    private readonly record struct KeyMaterial(byte[] Shared, byte[] Salt, byte[] Transcript);
}
