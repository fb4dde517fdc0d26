using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Albatross.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Albatross.Platform;

/// <summary>
/// <para>Captures a display through Desktop Duplication, converts the picture to
/// NV12 and encodes it with the H.264 encoder.</para>
///
/// <para>Frames are paced at about one every 16 ms, a picture is only converted when
/// it changed, and at most two encoded frames are in flight at a time.</para>
/// </summary>
public sealed partial class ScreenSource : IScreenSource
{
    /// <summary>
    /// 16 ms gives about 60 frames a second. At most two encoded frames may await send before new
    /// ones are skipped.
    /// </summary>
    private const int FrameMilliseconds = 16, MaxInFlight = 2;
    private const int MaxWidth = 2560, MaxHeight = 1600;
    private const long PointerQuiet = 1000;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Starts true so the first frame sent is a keyframe.
    /// </summary>
    private volatile bool keyframe = true;
    private RegionRect region = RegionRect.Full;
    private readonly object gate = new();
    private Thread? thread;
    private int inFlight;
    private int sourceWidth, sourceHeight;
    private (int Width, int Height) wantedSize;
    private Monitor monitor = null!;

    // One entry per attached adapter output.
    public sealed record Monitor(string Device, int Left, int Top, int Width, int Height);

    /// <summary>The display currently being shared.</summary>
    public static volatile Monitor? Shared;

    /// <summary>The display at the origin first, then left to right and top to bottom,
    /// so "display 0" is what people expect.</summary>
    public static List<Monitor> Monitors()
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        List<Monitor> found = new();
        for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1 adapter).Success; a++)
            using (adapter)
                for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput output).Success; o++)
                {
                    using (output)
                    {
                        OutputDescription info = output.Description;
                        if (!info.AttachedToDesktop)
                            continue;
                        var rect = info.DesktopCoordinates;
                        found.Add(new Monitor(info.DeviceName, rect.Left, rect.Top,
                                              rect.Right - rect.Left, rect.Bottom - rect.Top));
                    }
                }
        if (found.Count == 0)
            throw new InvalidOperationException(Albatross.Core.Loc.L("Aucun écran à partager."));
        // Sorting is stable, so the origin display comes first and the rest follow by Left, then
        // by Top.
        return found.OrderBy(m => m.Left == 0 && m.Top == 0 ? 0 : 1).ThenBy(m => m.Left)
                    .ThenBy(m => m.Top).ToList();
    }

    /// <summary>Every display's size. Null on a single-display host.</summary>
    public int[][]? Displays => monitors.Count > 1
        ? monitors.Select(m => new[] { m.Width, m.Height }).ToArray() : null;

    private List<Monitor> monitors = new();
    public int Display { get; private set; }

    public (int Width, int Height) Start(Func<VideoFrame, Task> send)
    {
        monitors = Monitors();
        monitor = monitors[0];
        Shared = monitor;
        sourceWidth = monitor.Width;
        sourceHeight = monitor.Height;

        (int Width, int Height) size = OutputSize(sourceWidth, sourceHeight, int.MaxValue);
        wantedSize = size;
        var ready = new TaskCompletionSource();
        thread = new Thread(() => Run(size.Width, size.Height, send, ready))
        {
            IsBackground = true, Name = "Albatross capture",
        };
        thread.Start();
        // Blocks until the capture thread has opened duplication and the encoder, and rethrows any
        // error from that setup.
        ready.Task.GetAwaiter().GetResult();
        return size;
    }

    public void RequestKeyframe() => keyframe = true;
    public void PointerMoved() => Interlocked.Exchange(ref pointerMoved, Environment.TickCount64);
    /// <summary>
    /// Half of MinValue keeps the subtraction in the visibility test from overflowing, and reads as
    /// long ago, so the pointer starts hidden.
    /// </summary>
    private long pointerMoved = long.MinValue / 2;

    /// <summary>
    /// Restricts capture to a sub-area of the source.
    /// </summary>
    /// <remarks>
    /// The encoder is rebuilt at the new size by the capture thread, and a keyframe
    /// is requested.
    /// </remarks>
    public (int Width, int Height) SetRegion(RegionRect region)
    {
        // A full-area region keeps the whole display height. Any smaller region is capped at
        // MaxHeight rows.
        bool full = region.Width > 0.999 && region.Height > 0.999;
        (int Width, int Height) size;
        lock (gate)
        {
            size = OutputSize(region.Width * sourceWidth, region.Height * sourceHeight,
                              full ? int.MaxValue : MaxHeight);
            this.region = region;
            wantedSize = size;
        }
        keyframe = true;
        return size;
    }

    public (int Width, int Height) SetDisplay(int index)
    {
        if (index >= 0 && index < monitors.Count)
        {
            Display = index;
            lock (gate)
            {
                monitor = monitors[index];
                sourceWidth = monitor.Width;
                sourceHeight = monitor.Height;
            }
            Shared = monitor;
        }
        // An out-of-range index keeps the current display but still resets the region to full.
        return SetRegion(RegionRect.Full);
    }

    private static (int Width, int Height) OutputSize(double width, double height, int maxHeight)
    {
        // Downscaling only, never enlarging. For example 3840x2160 gives a scale of 2560/3840, so
        // the output is 2560x1440. Both sides are at least 64 and even, as NV12 requires.
        double scale = Math.Min(1.0, Math.Min(MaxWidth / width, maxHeight / height));
        return (Math.Max(64, (int)(width * scale)) & ~1, Math.Max(64, (int)(height * scale)) & ~1);
    }

    public void Dispose()
    {
        stop.Cancel();
        thread?.Join(2000);
    }

    private unsafe void Run(int width, int height,
                            Func<VideoFrame, Task> send, TaskCompletionSource ready)
    {
        Duplication? duplication = null;
        H264Encoder? encoder = null;
        try
        {
            duplication = new Duplication(monitor.Device);
            encoder = new H264Encoder(width, height);
            ready.SetResult();
        }
        catch (Exception error)
        {
            duplication?.Dispose();
            encoder?.Dispose();
            ready.SetException(error);
            return;
        }

        byte[] nv12 = new byte[width * height * 3 / 2];
        bool converted = false;
        bool wasMoving = false;
        bool pointerVisible = false;
        long deadline = Environment.TickCount64;

        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Sleeps for whatever remains of the previous frame's 16 ms slot, and never for
                // less than 1 ms.
                Thread.Sleep((int)Math.Max(1, deadline - Environment.TickCount64));
                deadline = Environment.TickCount64 + FrameMilliseconds;

                // The controller may have switched to another display.
                string device;
                lock (gate)
                    device = monitor.Device;
                if (duplication is not null && duplication.Device != device)
                {
                    duplication.Dispose();
                    duplication = null;
                    wasMoving = false;
                    // Clearing converted stops a keyframe request from re-encoding a picture from
                    // the old display.
                    converted = false;
                }
                if (duplication is null)
                {
                    try { duplication = new Duplication(device); }
                    catch (SharpGen.Runtime.SharpGenException) { Thread.Sleep(500); continue; }
                    keyframe = true;
                }

                bool moved;
                try { moved = duplication.Acquire(0); }
                catch (SharpGen.Runtime.SharpGenException)
                {
                    // Resolution or mode change: reopened on the next pass.
                    duplication.Dispose();
                    duplication = null;
                    Thread.Sleep(500);
                    continue;
                }

                // When the controller's pointer starts or stops moving, the cursor
                // sprite is removed or drawn again, so the picture is converted anew.
                if (moved) wasMoving = true;
                bool nowVisible = Environment.TickCount64 - Interlocked.Read(ref pointerMoved) < PointerQuiet;
                if (nowVisible != pointerVisible)
                {
                    pointerVisible = nowVisible;
                    // A change in visibility forces a new conversion, but only once a picture
                    // exists to redraw.
                    wasMoving = wasMoving || converted;
                }

                // Read under the lock: SetRegion resizes from a controller thread, and
                // applying a half-updated size leaves the encoder with a stale target.
                (int Width, int Height) size;
                lock (gate)
                    size = wantedSize;
                if (size.Width != width || size.Height != height)
                {
                    encoder.Dispose();
                    width = size.Width;
                    height = size.Height;
                    encoder = new H264Encoder(width, height);
                    nv12 = new byte[width * height * 3 / 2];
                    // The new NV12 buffer is empty, so the picture is converted again if one was
                    // ever converted or a new one has just arrived.
                    wasMoving = wasMoving || converted;
                    keyframe = true;
                }

                // Encode when the picture changed, or when a keyframe is due and there
                // is a converted picture to send.
                bool due = keyframe;
                if (!wasMoving && !(due && converted))
                    continue;

                int inflight;
                // The counter is changed from send continuations on other threads, so it is read
                // under the same lock.
                lock (gate) inflight = this.inFlight;
                if (inflight >= MaxInFlight)
                    continue;

                if (wasMoving)
                {
                    wasMoving = false;
                    RegionRect wanted;
                    lock (gate)
                        wanted = region;
                    MappedSubresource data = duplication.Map();
                    try
                    {
                        // The selected area of the source, clamped to it.
                        int left = (int)(wanted.X * duplication.Width);
                        int top = (int)(wanted.Y * duplication.Height);
                        int cropWidth = Math.Max(2, (int)(wanted.Width * duplication.Width));
                        int cropHeight = Math.Max(2, (int)(wanted.Height * duplication.Height));
                        // Keeps the crop inside the texture, so the converter never reads outside
                        // the mapped rows.
                        left = Math.Clamp(left, 0, duplication.Width - cropWidth);
                        top = Math.Clamp(top, 0, duplication.Height - cropHeight);

                        Pixels.BgraToNv12((byte*)data.DataPointer, (int)data.RowPitch,
                                          left, top, cropWidth, cropHeight, nv12, width, height,
                                          pointerVisible ? null : Cursor.Position(duplication.Left, duplication.Top));
                        converted = true;
                    }
                    finally { duplication.Unmap(); }
                }

                // Cleared as it is read, so a request that arrived since it was first read is
                // encoded now and one that arrives during Encode is kept for the next pass.
                due |= Interlocked.Exchange(ref keyframe, false);
                foreach (VideoFrame frame in encoder.Encode(nv12, due))
                {
                    lock (gate) this.inFlight++;
                    // Released when the send finishes, whether it succeeded or failed, which frees
                    // a slot.
                    send(frame).ContinueWith(_ => { lock (gate) this.inFlight--; });
                }
            }
        }
        finally { encoder.Dispose(); }
        duplication?.Dispose();
    }

    private sealed partial class Duplication : IDisposable
    {
        private readonly ID3D11Device device;
        private readonly ID3D11DeviceContext context;
        private readonly IDXGIOutputDuplication duplication;
        private readonly ID3D11Texture2D staging;

        public readonly int Width, Height, Left, Top;
        public readonly string Device;

        /// <summary>True when a frame was copied, false on timeout or when neither the
        /// picture nor the pointer changed.</summary>
        public bool Acquire(uint timeout)
        {
            SharpGen.Runtime.Result result = duplication.AcquireNextFrame(timeout, out OutduplFrameInfo info, out IDXGIResource resource);
            if (result == Vortice.DXGI.ResultCode.WaitTimeout)
                return false;
            result.CheckError();

            try
            {
                // Neither a new picture nor a pointer update: nothing to copy.
                if (info.LastPresentTime == 0 && info.LastMouseUpdateTime == 0)
                    return false;

                using ID3D11Texture2D frame = resource.QueryInterface<ID3D11Texture2D>();
                // The compositor's texture cannot be read by the CPU, so it is
                // copied into a private staging texture first and read from there.
                context.CopyResource(staging, frame);
                return true;
            }
            finally
            {
                resource.Dispose();
                // The frame must be released before the next AcquireNextFrame call, which includes
                // the no-change path.
                duplication.ReleaseFrame();
            }
        }

        public MappedSubresource Map() =>
            context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);

        public void Unmap() => context.Unmap(staging, 0);

        public void Dispose()
        {
            // Released in the reverse order of their dependency on the device.
            staging.Dispose();
            duplication.Dispose();
            context.Dispose();
            device.Dispose();
        }
    }

    /// <summary>The system cursor's position relative to a display.</summary>
    private static class Cursor
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorInfo { public int Size, Flags; public nint Handle; public int X, Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CursorInfo info);

        public static (int X, int Y)? Position(int left, int top)
        {
            CursorInfo info = new() { Size = Marshal.SizeOf<CursorInfo>() };
            // Flag 1 means the cursor is showing. A hidden cursor gives null, and nothing is
            // drawn.
            return GetCursorInfo(ref info) && (info.Flags & 1) != 0
                ? (info.X - left, info.Y - top) : null;
        }
    }
}
