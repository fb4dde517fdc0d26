using System.Runtime.InteropServices;

namespace Albatross.Comm.Framing;

//------------------------------------------------------------------------------
/// <summary>Frames that end with an end sequence (CR, LF, CR LF, ETX…), which is left out of the
/// frame. With a start byte, bytes before it are skipped, the frame keeps it at index 0 and a new
/// start byte restarts the frame; so lines between frames (e.g. price and amount lines) are
/// dropped. Without one, a frame is everything since the previous end sequence.</summary>
public sealed class DelimitedFrameAssembler : IFrameAssembler {
	private readonly byte[] _endSequence;
	private readonly byte? _startByte;
	private readonly int _maxFrameLength;
	private readonly List<byte> _buffer = [];

	/// <param name="maxFrameLength">A buffer that grows past this many bytes without an end
	/// sequence is dropped.</param>
	public DelimitedFrameAssembler(byte[] endSequence, byte? startByte, int maxFrameLength) {
		this._endSequence = endSequence;
		this._startByte = startByte;
		this._maxFrameLength = maxFrameLength;
	}

	public event EventHandler<ReadOnlyMemory<byte>>? FrameCompleted;

	public void Feed(ReadOnlyMemory<byte> data) {
		foreach (byte b in data.Span) {
			if (this._startByte is byte start) {
				if (b == start) this._buffer.Clear();
				else if (this._buffer.Count == 0) continue; //waiting for the start byte
			}
			this._buffer.Add(b);
			ReadOnlySpan<byte> buffered = CollectionsMarshal.AsSpan(this._buffer);
			if (buffered.EndsWith(this._endSequence)) {
				byte[] frame = buffered[..^this._endSequence.Length].ToArray();
				this._buffer.Clear();
				this.FrameCompleted?.Invoke(this, frame);
			} else if (this._buffer.Count > this._maxFrameLength) {
				this._buffer.Clear(); //no end sequence in sight: noise or wrong settings
			}
		}
	}
}
