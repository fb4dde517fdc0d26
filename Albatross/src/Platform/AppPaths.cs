using System;
using System.IO;
using System.Runtime.InteropServices;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>Where Albatross reads and writes on the host.</summary>
public static class AppPaths
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Albatross");

    public static string File(string name) => Path.Combine(Folder, name);

    /// <summary>The user's Downloads folder, through the shell rather than by
    /// guessing the localised folder name.</summary>
    public static string Downloads
    {
        get
        {
            // The Downloads known-folder GUID. A failure falls back to the file-transfer folder.
            if (SHGetKnownFolderPath(new("374DE290-123F-4565-9164-39C4925E467B"), 0,
                                     IntPtr.Zero, out IntPtr path) != 0)
                return FileTransfers.Folder;
            try { return Marshal.PtrToStringUni(path) ?? FileTransfers.Folder; }
            finally { Marshal.FreeCoTaskMem(path); }
        }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
}
