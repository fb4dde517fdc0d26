namespace Albatross.Comm.Framing;

/// <summary>Frames of a fixed number of bytes, cut in arrival order with no synchronisation.</summary>
public sealed class FixedLengthFrameAssembler : IFrameAssembler {
	private readonly byte[] _buffer;
	private int _count;

	public FixedLengthFrameAssembler(int frameLength) {
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameLength);
		this._buffer = new byte[frameLength];
	}

	public event EventHandler<ReadOnlyMemory<byte>>? FrameCompleted;

	public void Feed(ReadOnlyMemory<byte> data) {
		foreach (byte b in data.Span) {
			this._buffer[this._count++] = b;
			if (this._count < this._buffer.Length) continue;
			this._count = 0;
			this.FrameCompleted?.Invoke(this, this._buffer.ToArray());
		}
	}
}
