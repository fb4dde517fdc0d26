using System.Text;
using Albatross.App.Comm;
using Albatross.Comm.Decoding;
using Albatross.Comm.Framing;

namespace Albatross.Tests.Comm;

/// <summary>Streams written as the presets of IndicatorPreset.cs describe them, cut by the assembler
/// the connection service picks and decoded with the profile it builds from the preset.</summary>
public class FrameDecodingTests {
	private static readonly byte[] Cr = [0x0D], CrLf = [0x0D, 0x0A];

	private static decimal[] Decode(IFrameAssembler assembler, string stream, FrameField gross, char? point = null, int implied = 0) {
		var profile = new IndicatorFrameProfile { Name = "test", Gross = gross, DecimalPointChar = point, ImpliedDecimalDigits = implied };
		var weights = new List<decimal>();
		assembler.FrameCompleted += (_, frame) => weights.Add(FrameDecoder.Decode(frame, profile).Gross);
		assembler.Feed(Encoding.Latin1.GetBytes(stream));
		return [.. weights];
	}

	[Fact]
	public void ToledoFixedFrame_SkipsStatusBytes_BlanksArePadding()
		// STX SWA SWB SWC + weight(6, leading zeros blanked) + tare(6) + CR; GrossStart 4.
		=> Assert.Equal([1250m, 980m], Decode(new FixedLengthFrameAssembler(17), "\x02" + "1( " + "  1250000000\r" + "\x02" + "1  " + "   980000000\r", new(4, 6)));

	[Fact]
	public void SignedWeight_WithTheProfilesDecimalComma()
		// NC3M with ',' configured: STX + sign + net(6 + point) + status + tare + CR LF.
		=> Assert.Equal([-12.5m], Decode(new DelimitedFrameAssembler(CrLf, 0x02, 256), "\x02-0012,50 000000\r\n", new(1, 8), ','));

	[Fact]
	public void ImpliedDecimals_WithoutStartByte_FrameIsWhatFollowsTheLastEnd()
		// EL05 / GaMa A12: binary status byte + 6 digits + CR, no start byte.
		=> Assert.Equal([123.45m, 0.07m], Decode(new DelimitedFrameAssembler(Cr, null, 256), "\x24" + "012345\r\x20" + "000007\r", new(1, 6), null, 2));

	[Fact]
	public void CardinalSb400_WholeWeight_EndsWhereTheUnitLetterBegins() {
		// sign + 6 digits (with the point if it applies) + unit + G/N + status + CR; without the point the unit letter is in the field.
		IndicatorPreset sb400 = IndicatorPresets.Find("cardinal-sb400")!;
		Assert.Equal([1235.70m, 12357m], Decode(new DelimitedFrameAssembler(Cr, null, 256), " 1235.70LG \r" + " 012357LG \r",
			new(sb400.GrossStart, sb400.GrossLength), sb400.DecimalPointChar[0], sb400.ImpliedDecimalDigits));
	}

	[Theory]
	[InlineData("\x02+0012,50 000000")] // foreign decimal separator: must fail, not read 1250
	[InlineData("\x02+001")]             // short frame: the field runs past its end
	public void BadFrame_Throws_NeverZero(string frame)
		=> Assert.Throws<FormatException>(() => FrameDecoder.Decode(Encoding.Latin1.GetBytes(frame),
			new IndicatorFrameProfile { Name = "nc3m", Gross = new(1, 8), DecimalPointChar = '.' }));
}
