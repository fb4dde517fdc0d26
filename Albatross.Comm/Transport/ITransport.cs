namespace Albatross.Comm.Transport;

/// <summary>A byte stream from the indicator. Events may be raised on a background thread.</summary>
public interface ITransport : IAsyncDisposable {
	/// <summary>Whether the underlying port is open.</summary>
	bool IsOpen { get; }

	/// <summary>Raised with a copy of each chunk of bytes received, in arrival order.</summary>
	event EventHandler<ReadOnlyMemory<byte>>? DataReceived;
	/// <summary>Raised when the port reports an error or a read fails; the transport stays open.</summary>
	event EventHandler<Exception>? TransportError;

	/// <summary>Opens the port. When it throws, the transport has already released the port.</summary>
	Task OpenAsync(CancellationToken cancellationToken = default);
}
