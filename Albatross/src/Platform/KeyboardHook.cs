using System.Runtime.InteropServices;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// A low-level keyboard hook: while <c>capturing</c> says so, every key (Alt+Tab and the Windows
/// keys included) is kept from this PC and sent on as a key event with its Mac key code.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    private const uint LLKHF_EXTENDED = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInfo { public uint VirtualKey, ScanCode, Flags, Time; public nint ExtraInfo; }

    private delegate nint HookProc(int code, nint message, nint info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    private readonly Func<bool> capturing;
    private readonly Action<InputEvent> send;
    /// <summary>Kept in a field so the collector never frees the delegate Windows calls.</summary>
    private readonly HookProc proc;
    private readonly nint hook;
    /// <summary>The Mac codes of the keys sent down and not yet up.</summary>
    private readonly HashSet<ushort> held = [];

    /// <summary>The CGEventFlags of the modifiers held now.</summary>
    public ulong Flags { get; private set; }

    public KeyboardHook(Func<bool> capturing, Action<InputEvent> send)
    {
        this.capturing = capturing;
        this.send = send;
        proc = Filter;
        // A low-level hook runs on this thread's message loop, the UI thread's.
        hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
        if (hook == 0) throw new System.ComponentModel.Win32Exception();
    }

    private nint Filter(int code, nint message, nint info)
    {
        if (code < 0 || !capturing()) return CallNextHookEx(hook, code, message, info);
        var key = Marshal.PtrToStructure<KeyInfo>(info);
        bool pressed = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
        // A key with no Mac code is still kept from this PC, but nothing is sent for it.
        if (KeyMap.PcToMac((ushort)key.ScanCode, (key.Flags & LLKHF_EXTENDED) != 0) is { } mac)
        {
            if (pressed) held.Add(mac); else held.Remove(mac);
            Flags = held.Aggregate(0UL, (flags, k) => flags | KeyMap.FlagOf(k));
            send(new InputEvent { Kind = InputEvent.Kinds.Key, KeyCode = mac, Pressed = pressed, Flags = Flags });
        }
        return 1;
    }

    /// <summary>Forgets the keys held and has the other side release everything.</summary>
    public void Reset()
    {
        held.Clear();
        Flags = 0;
        send(new InputEvent { Kind = InputEvent.Kinds.Reset });
    }

    public void Dispose() => UnhookWindowsHookEx(hook);
}
