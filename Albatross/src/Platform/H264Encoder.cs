using System.Diagnostics;
using System.Runtime.InteropServices;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// NV12 pictures in, H.264 frames out, through Microsoft's Media Foundation encoder. Low-latency
/// mode makes each picture come out at once, so a frame is never held back for the next one.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    private readonly IMFTransform transform;
    private readonly ICodecAPI? codec;
    private readonly int outputSize;
    /// <summary>Sample times are in 100 ns units, which are TimeSpan ticks.</summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();

    public H264Encoder(int width, int height)
    {
        MFT.MFStartup(MFT.Version, MFT.StartupLite);
        transform = (IMFTransform)Activator.CreateInstance(Type.GetTypeFromCLSID(MFT.EncoderClsid, throwOnError: true)!)!;
        // About 4 bits a pixel a second: 8 Mbit/s for 1920×1080.
        uint bitrate = (uint)(width * height * 4);
        codec = transform as ICodecAPI;
        if (codec is not null)
        {
            MFT.Set(codec, MFT.LowLatency, 1, boolean: true);
            MFT.Set(codec, MFT.MeanBitRate, bitrate);
        }
        // This encoder takes its output format first, then the input one.
        var output = MFT.VideoType(MFT.H264, width, height);
        MFT.SetAttribute(output, MFT.AverageBitrate, bitrate);
        transform.SetOutputType(0, output, 0);
        var input = MFT.VideoType(MFT.Nv12, width, height);
        transform.SetInputType(0, input, 0);
        Marshal.ReleaseComObject(output);
        Marshal.ReleaseComObject(input);
        // The encoder does not allocate its output samples; a whole raw picture is ample room.
        transform.GetOutputStreamInfo(0, out var info);
        outputSize = Math.Max((int)info.Size, width * height * 3 / 2);
        transform.ProcessMessage(MFT.NotifyBeginStreaming, 0);
        transform.ProcessMessage(MFT.NotifyStartOfStream, 0);
    }

    /// <summary>Encodes one picture; a keyframe asks the encoder for an IDR picture with its SPS/PPS.</summary>
    public IEnumerable<VideoFrame> Encode(byte[] nv12, bool keyframe)
    {
        if (keyframe && codec is not null) MFT.Set(codec, MFT.ForceKeyFrame, 1);
        var frames = new List<VideoFrame>();
        var sample = MFT.Sample(nv12, clock.Elapsed.Ticks, TimeSpan.TicksPerSecond / 60);
        try
        {
            int result = transform.ProcessInput(0, sample, 0);
            // A full encoder gives its pending output first, then takes the picture.
            if (result == MFT.NotAccepting)
            {
                Drain(frames, keyframe);
                result = transform.ProcessInput(0, sample, 0);
            }
            Marshal.ThrowExceptionForHR(result);
            Drain(frames, keyframe);
        }
        finally { Marshal.ReleaseComObject(sample); }
        return frames;
    }

    /// <summary>Collects every frame the encoder has ready, as Annex-B turned into VideoFrames.</summary>
    private void Drain(List<VideoFrame> frames, bool keyframe)
    {
        while (true)
        {
            var sample = MFT.OutputSample(outputSize);
            try
            {
                if (MFT.ProcessOutput(transform, sample) != 0) return;
                // The encoder marks its IDR pictures as clean points, asked for or not.
                frames.Add(VideoFrame.FromAnnexB(MFT.Bytes(sample), keyframe || MFT.IsCleanPoint(sample)));
            }
            finally { Marshal.ReleaseComObject(sample); }
        }
    }

    public void Dispose()
    {
        Marshal.ReleaseComObject(transform);
        MFT.MFShutdown();
    }
}
