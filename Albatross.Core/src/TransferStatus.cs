namespace Albatross.Core;

/// <summary>
/// One live transfer: `path` is the saved file, a non-empty `error` is the user's explanation.
/// `progress` is 0..1.
/// </summary>
public sealed record TransferStatus(TransferState State, double Progress = 0, string? Path = null, string? Error = null);
