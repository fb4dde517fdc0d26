/*
 * Declares the Media Foundation codec-settings COM interface, whose encoder settings are read and
 * written through raw pointers. PreserveSig makes each method return its HRESULT instead of
 * throwing. COM calls go by slot, so the methods must stay in this order.
 */
using System.Runtime.InteropServices;

namespace Albatross.Platform;

/// <summary>Codec settings interface of Media Foundation encoders.</summary>
[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    [PreserveSig] int IsSupported(ref Guid api);
    [PreserveSig] int IsModifiable(ref Guid api);
    [PreserveSig] int GetParameterRange(ref Guid api, nint min, nint max, nint step);
    [PreserveSig] int GetParameterValues(ref Guid api, nint values, nint count);
    [PreserveSig] int GetDefaultValue(ref Guid api, nint value);
    [PreserveSig] int GetValue(ref Guid api, nint value);
    [PreserveSig] int SetValue(ref Guid api, nint value);
}
