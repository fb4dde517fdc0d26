using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Albatross.Platform;

public sealed partial class ScreenSource
{
    private sealed partial class Duplication
    {
        /// <summary>Opens Desktop Duplication on the output named <paramref name="device"/>
        /// (for example \\.\DISPLAY1), on a device of the adapter that drives it.</summary>
        public Duplication(string device)
        {
            using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1 adapter).Success; a++)
                using (adapter)
                    for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput output).Success; o++)
                        using (output)
                        {
                            OutputDescription info = output.Description;
                            if (info.DeviceName != device)
                                continue;
                            // Duplication needs a device on the very adapter of the output, hence
                            // DriverType.Unknown with that adapter.
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                                                    null!, out this.device, out context).CheckError();
                            using IDXGIOutput1 output1 = output.QueryInterface<IDXGIOutput1>();
                            duplication = output1.DuplicateOutput(this.device);
                            var rect = info.DesktopCoordinates;
                            Left = rect.Left;
                            Top = rect.Top;
                            Width = rect.Right - rect.Left;
                            Height = rect.Bottom - rect.Top;
                            // Acquire copies each desktop frame here, where Map can read it.
                            staging = this.device.CreateTexture2D(new Texture2DDescription
                            {
                                Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
                            });
                            Device = device;
                            return;
                        }
            // A display unplugged since it was listed: Run retries on this exception.
            throw new SharpGen.Runtime.SharpGenException(Vortice.DXGI.ResultCode.NotFound,
                                                         Albatross.Core.Loc.L("Aucun écran à partager."), null!);
        }
    }
}
