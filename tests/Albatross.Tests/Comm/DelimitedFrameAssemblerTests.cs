using System.Text;
using Albatross.Comm.Framing;

namespace Albatross.Tests.Comm;

public class DelimitedFrameAssemblerTests {
	private static string[] Frames(DelimitedFrameAssembler assembler, params string[] chunks) {
		var frames = new List<string>();
		assembler.FrameCompleted += (_, frame) => frames.Add(Encoding.Latin1.GetString(frame.Span));
		foreach (string chunk in chunks) assembler.Feed(Encoding.Latin1.GetBytes(chunk));
		return [.. frames];
	}

	[Fact]
	public void StartByte_ResyncsOnTheNextStartByte_AndJoinsSplitChunks()
		// Noise before the first STX, a frame whose CR was lost, then a frame split over two reads.
		=> Assert.Equal(["\x02 100.0", "\x02 100.5"], Frames(new DelimitedFrameAssembler([0x0D], 0x02, 256), "x\r\n\x02  12", "\x02 100.0\r\n\x02 10", "0.5\r"));

	[Fact]
	public void BufferPastItsMaximum_IsDropped()
		=> Assert.Equal(["12.0"], Frames(new DelimitedFrameAssembler([0x0D], null, 8), "garbage!!", "12.0\r"));
}
