using System.Runtime.InteropServices;

namespace Albatross.Platform;

// Media Foundation, as far as H264Encoder and H264Decoder use it. The slots before the last one
// called are declared for the vtable order only; those without parameters are never called.

/// <summary>A codec: Microsoft's H.264 encoder and decoder transforms.</summary>
[ComImport]
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    void GetStreamLimits();
    void GetStreamCount();
    void GetStreamIDs();
    void GetInputStreamInfo();
    void GetOutputStreamInfo(uint stream, out MFT.OutputStreamInfo info);
    void GetAttributes();
    void GetInputStreamAttributes();
    void GetOutputStreamAttributes();
    void DeleteInputStream();
    void AddInputStreams();
    void GetInputAvailableType();
    /// <summary>
    /// PreserveSig returns the failing HRESULT as a value instead of throwing, so running off the
    /// end of the list is an ordinary result.
    /// </summary>
    [PreserveSig] int GetOutputAvailableType(uint stream, uint index, out IMFMediaType type);
    void SetInputType(uint stream, IMFMediaType type, uint flags);
    void SetOutputType(uint stream, IMFMediaType type, uint flags);
    void GetInputCurrentType();
    void GetOutputCurrentType();
    void GetInputStatus();
    void GetOutputStatus();
    void SetOutputBounds();
    void ProcessEvent();
    void ProcessMessage(uint message, nint param);
    /// <summary>
    /// PreserveSig here lets a NotAccepting result come back as a value instead of an exception.
    /// </summary>
    [PreserveSig] int ProcessInput(uint stream, IMFSample sample, uint flags);
    /// <summary>
    /// Takes a reference to a single struct, so count must stay 1.
    /// </summary>
    [PreserveSig] int ProcessOutput(uint flags, uint count, ref MFT.OutputDataBuffer buffers, out uint status);
}

/// <summary>A stream format: IMFAttributes' getters and setters, up to SetGUID.</summary>
[ComImport]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
    void GetItem();
    void GetItemType();
    void CompareItem();
    void Compare();
    /// <summary>
    /// PreserveSig so that a missing key comes back as an HRESULT for the helpers below to turn
    /// into null.
    /// </summary>
    [PreserveSig] int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
    void GetDouble();
    void GetGUID(ref Guid key, out Guid value);
    void GetStringLength();
    void GetString();
    void GetAllocatedString();
    void GetBlobSize();
    void GetBlob();
    void GetAllocatedBlob();
    void GetUnknown();
    void SetItem();
    void DeleteItem();
    void DeleteAllItems();
    void SetUINT32(ref Guid key, uint value);
    void SetUINT64(ref Guid key, ulong value);
    void SetDouble();
    void SetGUID(ref Guid key, ref Guid value);
}

/// <summary>One picture in or out of a transform.</summary>
[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    // IMFAttributes
    void GetItem();
    void GetItemType();
    void CompareItem();
    void Compare();
    /// <summary>
    /// COM interop does not inherit interfaces, so every IMFAttributes slot is declared again ahead
    /// of IMFSample's own; GetUINT32 must stay in this position for the vtable to line up.
    /// </summary>
    [PreserveSig] int GetUINT32(ref Guid key, out uint value);
    void GetUINT64();
    void GetDouble();
    void GetGUID();
    void GetStringLength();
    void GetString();
    void GetAllocatedString();
    void GetBlobSize();
    void GetBlob();
    void GetAllocatedBlob();
    void GetUnknown();
    void SetItem();
    void DeleteItem();
    void DeleteAllItems();
    void SetUINT32();
    void SetUINT64();
    void SetDouble();
    void SetGUID();
    void SetString();
    void SetBlob();
    void SetUnknown();
    void LockStore();
    void UnlockStore();
    void GetCount();
    void GetItemByIndex();
    void CopyAllItems();
    // IMFSample
    void GetSampleFlags();
    void SetSampleFlags();
    void GetSampleTime();
    void SetSampleTime(long time);
    void GetSampleDuration();
    void SetSampleDuration(long duration);
    void GetBufferCount();
    void GetBufferByIndex();
    /// <summary>
    /// Hands back a new buffer reference; Bytes releases it.
    /// </summary>
    void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    void AddBuffer(IMFMediaBuffer buffer);
}

/// <summary>
/// These four are IMFMediaBuffer's whole vtable.
/// </summary>
[ComImport]
[Guid("045FA593-8799-42b8-BC8D-8968C6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer is valid only between Lock and Unlock.
    /// </summary>
    void Lock(out nint buffer, out int maxLength, out int currentLength);
    void Unlock();
    void GetCurrentLength(out int length);
    void SetCurrentLength(int length);
}

/// <summary>The mfplat exports, attribute keys and codes the two codecs use.</summary>
internal static class MFT
{
    /// <summary>
    /// Field order follows MFT_OUTPUT_STREAM_INFO: flags, size, alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OutputStreamInfo { public uint Flags, Size, Alignment; }

    /// <summary>MFT_OUTPUT_DATA_BUFFER: the sample is passed as a raw IMFSample pointer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OutputDataBuffer { public uint StreamId; public nint Sample; public uint Status; public nint Events; }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT from these exports into an exception.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFShutdown();
    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateSample(out IMFSample sample);
    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    /// <summary>MF_VERSION (SDK 2, API 0x70) and MFSTARTUP_LITE: no sockets, no sources.</summary>
    public const uint Version = 0x00020070, StartupLite = 1;

    public static readonly Guid EncoderClsid = new("6ca50344-051a-4ded-9779-a43305165e35");  // CLSID_CMSH264EncoderMFT
    public static readonly Guid DecoderClsid = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");  // CLSID_CMSH264DecoderMFT

    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");      // MF_MT_MAJOR_TYPE
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");        // MF_MT_SUBTYPE
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");      // MF_MT_FRAME_SIZE
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");      // MF_MT_FRAME_RATE
    public static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");    // MF_MT_PIXEL_ASPECT_RATIO
    public static readonly Guid Interlace = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");      // MF_MT_INTERLACE_MODE
    public static readonly Guid AverageBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e"); // MF_MT_AVG_BITRATE
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");  // MF_MT_DEFAULT_STRIDE
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");     // MFSampleExtension_CleanPoint

    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");          // MFMediaType_Video
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");           // MFVideoFormat_H264
    public static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71");           // MFVideoFormat_NV12

    // ICodecAPI properties
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");     // CODECAPI_AVLowLatencyMode
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");    // CODECAPI_AVEncCommonMeanBitRate
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");  // CODECAPI_AVEncVideoForceKeyFrame

    public const uint InterlaceProgressive = 2;
    /// <summary>
    /// MFT_MESSAGE_NOTIFY_BEGIN_STREAMING and MFT_MESSAGE_NOTIFY_START_OF_STREAM.
    /// </summary>
    public const uint NotifyBeginStreaming = 0x10000000, NotifyStartOfStream = 0x10000003;
    public const int NeedMoreInput = unchecked((int)0xC00D6D72);   // MF_E_TRANSFORM_NEED_MORE_INPUT
    public const int StreamChange = unchecked((int)0xC00D6D61);    // MF_E_TRANSFORM_STREAM_CHANGE
    public const int NotAccepting = unchecked((int)0xC00D36B5);    // MF_E_NOTACCEPTING

    /// <summary>Two 32-bit halves in one UINT64 attribute, as frame size and rate are stored.</summary>
    public static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

    // The interfaces take keys by reference, as COM does; these pass copies.
    public static void SetAttribute(IMFMediaType type, Guid key, uint value) => type.SetUINT32(ref key, value);
    public static void SetAttribute(IMFMediaType type, Guid key, ulong value) => type.SetUINT64(ref key, value);
    public static void SetAttribute(IMFMediaType type, Guid key, Guid value) => type.SetGUID(ref key, ref value);
    /// <summary>
    /// The helper returns null for any failing HRESULT, a missing key included, so callers cannot
    /// tell a missing attribute from another failure.
    /// </summary>
    public static ulong? GetUInt64(IMFMediaType type, Guid key) => type.GetUINT64(ref key, out ulong value) == 0 ? value : null;
    /// <summary>
    /// GetGUID is not PreserveSig, so a missing key throws here instead of returning null.
    /// </summary>
    public static Guid GetGuid(IMFMediaType type, Guid key) { type.GetGUID(ref key, out Guid value); return value; }
    /// <summary>
    /// As with GetUInt64, only S_OK yields a value; every failure reads as null.
    /// </summary>
    public static uint? GetUInt32(IMFMediaType type, Guid key) => type.GetUINT32(ref key, out uint value) == 0 ? value : null;
    /// <summary>
    /// A sample without the attribute counts as not a key frame, the same as one marked 0.
    /// </summary>
    public static bool IsCleanPoint(IMFSample sample) { Guid key = CleanPoint; return sample.GetUINT32(ref key, out uint value) == 0 && value != 0; }

    /// <summary>A progressive video format of the given size, at 60 frames a second.</summary>
    public static IMFMediaType VideoType(Guid subtype, int width, int height)
    {
        MFCreateMediaType(out IMFMediaType type);
        SetAttribute(type, MajorType, Video);
        SetAttribute(type, Subtype, subtype);
        SetAttribute(type, FrameSize, Pack((uint)width, (uint)height));
        // Numerator 60 over denominator 1, so 60 frames a second.
        SetAttribute(type, FrameRate, Pack(60, 1));
        SetAttribute(type, PixelAspect, Pack(1, 1));
        SetAttribute(type, Interlace, InterlaceProgressive);
        return type;
    }

    /// <summary>Sets a VT_UI4 or VT_BOOL property; a codec that does not know it is left as it is.</summary>
    public static unsafe void Set(ICodecAPI codec, Guid api, uint value, bool boolean = false)
    {
        // VARIANT: the type at offset 0, the value at offset 8; 24 bytes covers 64-bit.
        byte* variant = stackalloc byte[24];
        // Zeroes the bytes the value does not cover, so no stale stack contents reach the codec.
        new Span<byte>(variant, 24).Clear();
        *(ushort*)variant = boolean ? (ushort)VarEnum.VT_BOOL : (ushort)VarEnum.VT_UI4;
        // VARIANT_TRUE is -1, not 1.
        if (boolean) *(short*)(variant + 8) = value != 0 ? (short)-1 : (short)0;
        else *(uint*)(variant + 8) = value;
        codec.SetValue(ref api, (nint)variant);
    }

    /// <summary>A sample holding a copy of the bytes.</summary>
    public static IMFSample Sample(ReadOnlySpan<byte> data, long time, long duration)
    {
        MFCreateMemoryBuffer(data.Length, out IMFMediaBuffer buffer);
        buffer.Lock(out nint pointer, out _, out _);
        unsafe { data.CopyTo(new Span<byte>((void*)pointer, data.Length)); }
        buffer.Unlock();
        // Without this the buffer reports no valid bytes and the transform receives an empty
        // sample.
        buffer.SetCurrentLength(data.Length);
        MFCreateSample(out IMFSample sample);
        sample.AddBuffer(buffer);
        // The sample keeps its own reference from AddBuffer, so the buffer lives as long as the
        // sample.
        Marshal.ReleaseComObject(buffer);
        // Times are in Media Foundation's 100-ns units, so a 60 fps frame lasts about 166,667.
        sample.SetSampleTime(time);
        sample.SetSampleDuration(duration);
        return sample;
    }

    /// <summary>A copy of the bytes a sample holds.</summary>
    public static unsafe byte[] Bytes(IMFSample sample)
    {
        sample.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            // Copies only the current length, never the allocated maximum.
            buffer.Lock(out nint pointer, out _, out int length);
            try { return new ReadOnlySpan<byte>((void*)pointer, length).ToArray(); }
            finally { buffer.Unlock(); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }

    /// <summary>An empty sample the transform writes its output into.</summary>
    public static IMFSample OutputSample(int size)
    {
        // The current length starts at 0; the transform sets it when it writes.
        MFCreateMemoryBuffer(size, out IMFMediaBuffer buffer);
        MFCreateSample(out IMFSample sample);
        sample.AddBuffer(buffer);
        Marshal.ReleaseComObject(buffer);
        return sample;
    }

    /// <summary>One ProcessOutput into <paramref name="sample"/>: S_OK, NeedMoreInput or StreamChange.</summary>
    public static int ProcessOutput(IMFTransform transform, IMFSample sample)
    {
        // The struct carries a raw pointer, so this AddRef is undone in the finally.
        var pointer = Marshal.GetComInterfaceForObject(sample, typeof(IMFSample));
        try
        {
            var buffer = new OutputDataBuffer { Sample = pointer };
            int result = transform.ProcessOutput(0, 1, ref buffer, out _);
            // The caller owns any event collection the transform returns; releasing it here keeps
            // it from leaking.
            if (buffer.Events != 0) Marshal.Release(buffer.Events);
            // NeedMoreInput and StreamChange are expected outcomes handed back to the caller;
            // anything else throws.
            if (result != 0 && result != NeedMoreInput && result != StreamChange) Marshal.ThrowExceptionForHR(result);
            return result;
        }
        finally { Marshal.Release(pointer); }
    }
}
