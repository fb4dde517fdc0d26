namespace Albatross.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Message exchanged on the control channel, common to every platform. The Kind field
/// identifies the message and the other fields are optional depending on the kind.
/// </summary>
public sealed record ControlMessage
{
    /// <summary>The String values of the message kinds used.</summary>
    public static class Kinds
    {
        /// <summary>
        /// These strings travel on the control channel, and both peers must use the same values.
        /// Renaming one stops peers that still send the old string from matching it.
        /// </summary>
        public const string Hello = "hello";
        public const string Accepted = "accepted";
        public const string Refused = "refused";
        public const string Bye = "bye";
        public const string Screen = "screen";
        public const string Keyframe = "keyframe";
        public const string Chat = "chat";
        public const string Region = "region";
        public const string Display = "display";
        public const string FileOffer = "fileOffer";
        public const string FileDone = "fileDone";
        public const string FileCancel = "fileCancel";
        public const string CallRequest = "callRequest";
        public const string CallAccepted = "callAccepted";
        public const string CallEnd = "callEnd";
        public const string AccessRequest = "accessRequest";
        public const string AccessGranted = "accessGranted";
        public const string AccessRefused = "accessRefused";
        public const string Clipboard = "clipboard";
    }

    /// <summary>
    /// An absent kind leaves the empty string, which matches no entry in Kinds.
    /// </summary>
    public string Kind { get; init; } = "";
    public string? Name { get; init; }
    public string? Reason { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public bool? Control { get; init; }
    public int[][]? Displays { get; init; }
    public int? Display { get; init; }

    /// <summary>
    /// Capabilities spoken by the peer in its <c>Hello</c> (and echoed in the
    /// <c>Accepted</c> answer). Absence means a historical peer that only speaks
    /// the bare protocol.
    /// </summary>
    public string[]? Features { get; init; }

    /// <summary>Shared file: base name.</summary>
    public string? File { get; init; }

    /// <summary>Shared file: size in bytes.</summary>
    public long? Size { get; init; }

    /// <summary>Shared file: placement on the receiving side.</summary>
    public string? Place { get; init; }

    /// <summary>Body of a clipboard message (<c>clipboard</c>).</summary>
    public string? Text { get; init; }

    /// <summary>
    /// Region gazed at by the announcer (fractions between 0 and 1 in the upper-left
    /// reference frame), or absent when he aims at his whole screen.
    /// </summary>
    public double[]? Region { get; init; }

    /// <summary>Operating system of the announcer, written according to the Mac's vocabulary (<c>"mac"</c>, <c>"windows"</c>).</summary>
    public string? Platform { get; init; }

    /// <summary>
    /// State of the announcer's permissions, according to the same vocabulary as the
    /// Mac's: <c>"granted"</c>, <c>"missing"</c>, <c>"unknown"</c>. Absent when the peer
    /// has not reported anything.
    /// </summary>
    public string? Access { get; init; }

    /// <summary>Raw name of the requested or released permission.</summary>
    public string? Key { get; init; }

    /// <summary>
    /// The region read back as a rectangle, or null when it is absent, too small or
    /// outside the unit square.
    /// </summary>
    [JsonIgnore]
    public RegionRect? RegionRect
    {
        get
        {
            // Null, or any length other than four, gives null.
            if (Region is not { Length: 4 } f)
            {
                return null;
            }

            // The order is x, y, width, height, the same order ForRegion writes.
            var (x, y, w, h) = (f[0], f[1], f[2], f[3]);
            // A side under 0.05 (5% of the screen) is rejected, and 1e-3 of slack absorbs rounding
            // at the edges. For example, x 0.5 with w 0.5005 ends at 1.0005 and passes, while w
            // 0.04 fails. A NaN fails every comparison and gives null.
            return w >= 0.05 && h >= 0.05
                && x >= -1e-3 && y >= -1e-3 && x + w <= 1 + 1e-3 && y + h <= 1 + 1e-3
                ? new RegionRect(x, y, w, h)
                : null;
        }
    }

    /// <summary>Request to restrict the captured surface to the region, counterpart of the Mac message.</summary>
    public static ControlMessage ForRegion(RegionRect r, (int Width, int Height)? size = null) => new()
    {
        Kind = Kinds.Region,
        Region = [r.X, r.Y, r.Width, r.Height],
        Width = size?.Width,
        Height = size?.Height,
    };
}
