using System.Runtime.InteropServices;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// H.264 frames in, BGRA pictures out, through Microsoft's Media Foundation decoder. The decoder
/// announces the stream's size itself (a stream change), and its surface is padded to whole
/// macroblocks, so the visible size comes from the caller.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private readonly IMFTransform transform;
    private int frameWidth, planeHeight, stride;
    private long time;

    /// <summary>The size of the last picture returned.</summary>
    public (int Width, int Height) LastSize { get; private set; }

    public H264Decoder()
    {
        MFT.MFStartup(MFT.Version, MFT.StartupLite);
        transform = (IMFTransform)Activator.CreateInstance(Type.GetTypeFromCLSID(MFT.DecoderClsid, throwOnError: true)!)!;
        // One picture out for each one in, rather than a few frames of reordering delay.
        if (transform is ICodecAPI codec) MFT.Set(codec, MFT.LowLatency, 1, boolean: true);
        MFT.MFCreateMediaType(out IMFMediaType input);
        MFT.SetAttribute(input, MFT.MajorType, MFT.Video);
        MFT.SetAttribute(input, MFT.Subtype, MFT.H264);
        transform.SetInputType(0, input, 0);
        Marshal.ReleaseComObject(input);
        SelectOutput();
        transform.ProcessMessage(MFT.NotifyBeginStreaming, 0);
        transform.ProcessMessage(MFT.NotifyStartOfStream, 0);
    }

    /// <summary>
    /// Decodes one frame to a new BGRA array of width × height (the decoder's own size when
    /// zero), or null while the decoder has no picture out yet. Throws on a stream it rejects.
    /// </summary>
    public byte[]? Decode(VideoFrame frame, int width, int height)
    {
        var sample = MFT.Sample(frame.ToAnnexB(), time, TimeSpan.TicksPerSecond / 60);
        time += TimeSpan.TicksPerSecond / 60;
        byte[]? picture = null;
        try
        {
            int result = transform.ProcessInput(0, sample, 0);
            if (result == MFT.NotAccepting)
            {
                picture = Drain(width, height);
                result = transform.ProcessInput(0, sample, 0);
            }
            Marshal.ThrowExceptionForHR(result);
        }
        finally { Marshal.ReleaseComObject(sample); }
        return Drain(width, height) ?? picture;
    }

    /// <summary>Takes every picture the decoder has ready and returns the last one.</summary>
    private byte[]? Drain(int width, int height)
    {
        byte[]? picture = null;
        while (true)
        {
            transform.GetOutputStreamInfo(0, out var info);
            var sample = MFT.OutputSample(Math.Max(1, Math.Max((int)info.Size, stride * planeHeight * 3 / 2)));
            try
            {
                int result = MFT.ProcessOutput(transform, sample);
                // The first frame, and any later change of size, renegotiates the output.
                if (result == MFT.StreamChange) { SelectOutput(); continue; }
                if (result != 0) return picture;
                picture = Convert(sample, width, height);
            }
            finally { Marshal.ReleaseComObject(sample); }
        }
    }

    /// <summary>Picks the NV12 output and reads its layout.</summary>
    private void SelectOutput()
    {
        for (uint i = 0; transform.GetOutputAvailableType(0, i, out IMFMediaType type) == 0; i++)
        {
            try
            {
                if (MFT.GetGuid(type, MFT.Subtype) != MFT.Nv12) continue;
                transform.SetOutputType(0, type, 0);
                // Before the first frame the size is not known yet.
                ulong size = MFT.GetUInt64(type, MFT.FrameSize) ?? 0;
                frameWidth = (int)(size >> 32);
                planeHeight = (int)(uint)size;
                stride = (int)(MFT.GetUInt32(type, MFT.DefaultStride) ?? (uint)frameWidth);
                return;
            }
            finally { Marshal.ReleaseComObject(type); }
        }
        throw new NotSupportedException("H.264 → NV12");
    }

    private unsafe byte[] Convert(IMFSample sample, int width, int height)
    {
        sample.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            buffer.Lock(out nint pointer, out _, out int length);
            try
            {
                // The contiguous buffer is the luma plane then the chroma plane, each stride wide.
                int rows = length * 2 / (stride * 3);
                int w = width > 0 ? Math.Min(width, frameWidth) : frameWidth;
                int h = height > 0 ? Math.Min(height, rows) : rows;
                // A fresh array each time: the caller hands it to the UI thread and decodes on.
                var bgra = new byte[w * h * 4];
                Pixels.Nv12ToBgra((byte*)pointer, stride, rows, w, h, bgra);
                LastSize = (w, h);
                return bgra;
            }
            finally { buffer.Unlock(); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }

    public void Dispose()
    {
        Marshal.ReleaseComObject(transform);
        MFT.MFShutdown();
    }
}
