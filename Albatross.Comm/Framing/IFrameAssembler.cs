namespace Albatross.Comm.Framing;

/// <summary>Cuts the indicator's byte stream into frames.</summary>
public interface IFrameAssembler {
	/// <summary>Raised on the feeding thread with a copy of each complete frame.</summary>
	event EventHandler<ReadOnlyMemory<byte>>? FrameCompleted;

	/// <summary>Adds received bytes; raises <see cref="FrameCompleted"/> for each frame they complete.</summary>
	void Feed(ReadOnlyMemory<byte> data);
}
