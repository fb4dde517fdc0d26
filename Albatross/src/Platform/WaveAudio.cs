/*
 * Captures microphone frames and plays received frames through winmm, using unmanaged WAVEHDR
 * blocks that the constructor allocates and Dispose frees. A background thread waits on an event
 * that the driver signals. It copies each finished 640-byte input buffer to the captured callback
 * and hands the buffer back to the driver. Play, under a lock, fills the first free output header
 * and queues it. The two directions share one value: a loud played frame sets a short deadline,
 * and until it passes, captured audio is scaled down.
 */
using System.Runtime.InteropServices;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// Sound through winmm's <c>waveIn</c>/<c>waveOut</c>: 20 ms frames of 16 kHz mono 16-bit PCM,
/// a few buffers each way so that scheduling noise does not lose frames.
/// </summary>
public sealed class WaveAudio : IAudioDevice
{
    private const int Rate = 16000;
    /// <summary>
    /// 640 bytes is 20 ms at 16000 samples per second with two bytes per sample: 16000 × 0.02 = 320
    /// samples, × 2 = 640.
    /// </summary>
    private const int FrameBytes = 640;
    private const int InBuffers = 4;
    private const int OutBuffers = 10;
    /// <summary>
    /// Mapper lets Windows pick the default device. CallbackEvent makes the driver signal the ready
    /// event when an input buffer completes.
    /// </summary>
    private const uint Mapper = 0xFFFFFFFF;
    private const uint CallbackEvent = 0x0005_0000;
    private const uint Done = 1;
    /// <summary>
    /// SpeechLevel is compared with Level, the mean absolute sample of a played frame. GuardMs is
    /// how long after such a frame the microphone stays softened, about twelve 20 ms frames.
    /// </summary>
    private const double SpeechLevel = 700;
    private const long GuardMs = 250;
    /// <summary>
    /// The size and field offsets of WAVEHDR are read from the marshalled struct. This lets the
    /// code poll Flags and Recorded, and set Length, directly in unmanaged memory.
    /// </summary>
    private static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();
    private static readonly int FlagsOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.Flags));
    private static readonly int RecordedOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.Recorded));
    private static readonly int LengthOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.Length));

    public bool Muted { get; set; }
    private readonly Action<byte[]> captured;
    private readonly nint input, output;
    private readonly nint[] inHeaders = new nint[InBuffers];
    private readonly nint[] outHeaders = new nint[OutBuffers];
    /// <summary>
    /// Marks output headers that have been written at least once. A header that is only prepared
    /// does not carry the done flag, so without this Play would treat fresh headers as busy
    /// forever.
    /// </summary>
    private readonly bool[] outUsed = new bool[OutBuffers];
    private readonly AutoResetEvent ready = new(false);
    private readonly Thread thread;
    private readonly object playGate = new();
    private volatile bool running = true;
    /// <summary>Until when a frame loud enough to be the far end's voice may still be replaying.</summary>
    private long farEndUntil;

    /// <summary>
    /// Opens input first; if that fails, nothing else has been acquired. If the output open fails,
    /// the input handle is closed before Check throws. Input buffers are prepared and queued before
    /// waveInStart, while output buffers are only prepared until Play writes them.
    /// </summary>
    public WaveAudio(Action<byte[]> captured)
    {
        this.captured = captured;
        var format = new WaveFormat { Tag = 1, Channels = 1, Rate = Rate, BytesPerSec = Rate * 2, Align = 2, Bits = 16 };
        Check(waveInOpen(out input, Mapper, ref format, ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent), "micro");
        var opened = waveOutOpen(out output, Mapper, ref format, IntPtr.Zero, IntPtr.Zero, 0);
        if (opened != 0) { waveInClose(input); Check(opened, "haut-parleur"); }
        for (var i = 0; i < InBuffers; i++)
        {
            inHeaders[i] = NewHeader();
            waveInPrepareHeader(input, inHeaders[i], HeaderSize);
            waveInAddBuffer(input, inHeaders[i], HeaderSize);
        }
        for (var i = 0; i < OutBuffers; i++)
        {
            outHeaders[i] = NewHeader();
            waveOutPrepareHeader(output, outHeaders[i], HeaderSize);
        }
        waveInStart(input);
        thread = new Thread(Capture) { IsBackground = true, Name = "Albatross micro" };
        thread.Start();
    }

    private void Capture()
    {
        while (running)
        {
            // The 100 ms timeout lets the loop notice that running has turned false even if no
            // event arrives. Dispose also sets the event to wake it at once.
            ready.WaitOne(100);
            foreach (var header in inHeaders)
            {
                if (!running) break;
                // The event can be signalled while a header is not done yet; only done headers
                // are read and handed back to the driver.
                if ((Marshal.ReadInt32(header, FlagsOffset) & Done) == 0) continue;
                // A buffer returned with a recorded count other than 640 is not passed on, but it
                // is still requeued below.
                if (Marshal.ReadInt32(header, RecordedOffset) == FrameBytes)
                {
                    var pcm = new byte[FrameBytes];
                    // While muted, the callback still receives a 640-byte frame, left all zero.
                    if (!Muted)
                    {
                        Marshal.Copy(Marshal.ReadIntPtr(header), pcm, 0, FrameBytes);
                        // Softens the microphone while the far end's voice may be coming back
                        // through the speakers.
                        if (Environment.TickCount64 < Interlocked.Read(ref farEndUntil))
                            Scale(pcm, 0.15);
                    }
                    captured(pcm);
                }
                // Every done header is requeued, which keeps all four buffers circulating with the
                // driver.
                waveInAddBuffer(input, header, HeaderSize);
            }
        }
    }

    /// <summary>
    /// Accepts frames of 1 to 640 bytes. A shorter frame plays with its own length written into the
    /// header: a 320-byte frame sets Length to 320.
    /// </summary>
    public void Play(byte[] frame)
    {
        if (frame.Length == 0 || frame.Length > FrameBytes || !running) return;
        // Done before the lock: a frame whose mean absolute sample exceeds 700 pushes the deadline
        // to now plus 250 ms. Capture reads that deadline to soften the microphone.
        if (Level(frame) > SpeechLevel) Interlocked.Exchange(ref farEndUntil, Environment.TickCount64 + GuardMs);
        lock (playGate) // the header pool is shared between callers
        {
            // Checked again under the lock: Dispose may have freed the headers since.
            if (!running) return;
            for (var i = 0; i < OutBuffers; i++)
            {
                var header = outHeaders[i];
                // A header is free if it was never written or if the driver has marked it done.
                // The first free one takes the frame.
                if (outUsed[i] && (Marshal.ReadInt32(header, FlagsOffset) & Done) == 0) continue; // still playing
                Marshal.Copy(frame, 0, Marshal.ReadIntPtr(header), frame.Length);
                Marshal.WriteInt32(header, LengthOffset, frame.Length);
                outUsed[i] = true;
                waveOutWrite(output, header, HeaderSize);
                return;
            }
            // All buffers busy: the frame is dropped — queueing it would only add lag.
        }
    }

    /// <summary>
    /// Repeated calls return early through running. Capture is stopped first, with a wait of up to
    /// 500 ms, then input is reset so the driver returns its buffers before they are unprepared and
    /// freed. Output is torn down under playGate so that it cannot happen while Play is writing.
    /// </summary>
    public void Dispose()
    {
        if (!running) return;
        running = false;
        ready.Set();
        thread.Join(500);
        waveInReset(input);
        foreach (var header in inHeaders) { waveInUnprepareHeader(input, header, HeaderSize); FreeHeader(header); }
        waveInClose(input);
        lock (playGate) // a clip may be mid-write when the session ends
        {
            waveOutReset(output);
            foreach (var header in outHeaders) { waveOutUnprepareHeader(output, header, HeaderSize); FreeHeader(header); }
            waveOutClose(output);
        }
        ready.Dispose();
    }

    private static nint NewHeader()
    {
        var header = Marshal.AllocHGlobal(HeaderSize);
        // Each header owns a 640-byte data block whose pointer is the struct's first field. That
        // is why FreeHeader and the copy calls read the pointer at offset 0.
        Marshal.StructureToPtr(new WaveHeader { Data = Marshal.AllocHGlobal(FrameBytes), Length = FrameBytes }, header, false);
        return header;
    }
    private static void FreeHeader(nint header)
    {
        Marshal.FreeHGlobal(Marshal.ReadIntPtr(header));
        Marshal.FreeHGlobal(header);
    }

    /// <summary>
    /// Scales little-endian 16-bit samples in place, truncating toward zero. With gain 0.15, a
    /// sample of 10000 becomes 1500 and -3 becomes 0.
    /// </summary>
    private static void Scale(byte[] pcm, double gain)
    {
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            sample = (short)(sample * gain);
            pcm[i] = (byte)sample;
            pcm[i + 1] = (byte)(sample >> 8);
        }
    }

    /// <summary>
    /// Returns the mean absolute amplitude over the frame's samples. For 640 bytes the divisor is
    /// 320, so a frame where every sample is ±1000 gives 1000.
    /// </summary>
    private static double Level(byte[] pcm)
    {
        long sum = 0;
        // Widened to int first: the absolute value of -32768 does not fit in a short.
        for (var i = 0; i + 1 < pcm.Length; i += 2) sum += Math.Abs((int)(short)(pcm[i] | (pcm[i + 1] << 8)));
        return sum / (pcm.Length / 2.0);
    }

    private static void Check(int result, string what)
    {
        // Any nonzero winmm result becomes an exception naming the device and the numeric code.
        if (result != 0) throw new InvalidOperationException($"{what} indisponible (erreur {result})");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat { public ushort Tag, Channels; public uint Rate, BytesPerSec; public ushort Align, Bits, Size; }
    /// <summary>The WAVEHDR layout.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader { public nint Data; public int Length, Recorded; public nint User; public int Flags, Loops; public nint Next, Reserved; }
    [DllImport("winmm.dll")] private static extern int waveInOpen(out nint h, uint dev, ref WaveFormat f, nint cb, nint inst, uint flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveInStart(nint h);
    [DllImport("winmm.dll")] private static extern int waveInReset(nint h);
    [DllImport("winmm.dll")] private static extern int waveInClose(nint h);
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint h, uint dev, ref WaveFormat f, nint cb, nint inst, uint flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint h);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint h);
}
