using System.Runtime.InteropServices;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// Replays the controller's mouse and keyboard on this PC with SendInput. Positions are fractions
/// of the display being shared; key codes are Mac codes, mapped back through KeyMap.
/// </summary>
public sealed class InputInjector : IInputSink
{
    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint MOVE = 0x0001, LEFTDOWN = 0x0002, LEFTUP = 0x0004, RIGHTDOWN = 0x0008, RIGHTUP = 0x0010,
        MIDDLEDOWN = 0x0020, MIDDLEUP = 0x0040, XDOWN = 0x0080, XUP = 0x0100, WHEEL = 0x0800, HWHEEL = 0x1000,
        VIRTUALDESK = 0x4000, ABSOLUTE = 0x8000;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_SCANCODE = 0x8;
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy, Data; public uint Flags, Time; public nint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort VirtualKey, Scan; public uint Flags, Time; public nint ExtraInfo; }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Union; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, [In] Input[] inputs, int size);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>The four Mac modifier bits and the left key of each, pressed when only the flag says so.</summary>
    private static readonly (ulong Flag, ushort Key)[] Modifiers =
    [
        (KeyMap.FlagShift, KeyMap.MacShift), (KeyMap.FlagControl, KeyMap.MacControl),
        (KeyMap.FlagOption, KeyMap.MacOption), (KeyMap.FlagCommand, KeyMap.MacCommand),
    ];

    private readonly object gate = new();
    /// <summary>Mac codes of the keys down, and the buttons (0–4) down, for ReleaseAll.</summary>
    private readonly HashSet<ushort> keys = [];
    private readonly HashSet<int> buttons = [];

    public bool CanControl => true;

    public void Handle(InputEvent e)
    {
        lock (gate)
        {
            switch (e.Kind)
            {
                case InputEvent.Kinds.Move:
                    if (Position(e) is { } move) Send(Mouse(move, MOVE, 0));
                    break;
                case InputEvent.Kinds.Down or InputEvent.Kinds.Up when e.Button is { } button and >= 0 and <= 4:
                    if (Position(e) is not { } at) break;
                    Sync(e.Flags);
                    bool down = e.Kind == InputEvent.Kinds.Down;
                    if (down) buttons.Add(button); else buttons.Remove(button);
                    Send(Button(at, button, down));
                    break;
                case InputEvent.Kinds.Scroll:
                    Sync(e.Flags);
                    // The controller sends a quarter of the wheel delta (one notch of 120 is 30).
                    if (e.Dy is { } dy and not 0) Send(Wheel(WHEEL, dy));
                    if (e.Dx is { } dx and not 0) Send(Wheel(HWHEEL, dx));
                    break;
                case InputEvent.Kinds.Key when e.KeyCode is { } code:
                    bool pressed = e.Pressed == true;
                    if (!Key(code, pressed)) break;
                    if (pressed) keys.Add(code); else keys.Remove(code);
                    Sync(e.Flags);
                    break;
            }
        }
    }

    /// <summary>Lets go of every key and button still down, as when the session stops.</summary>
    public void ReleaseAll()
    {
        lock (gate)
        {
            foreach (var code in keys) Key(code, false);
            keys.Clear();
            foreach (var button in buttons) Send(Button(null, button, false));
            buttons.Clear();
        }
    }

    /// <summary>Presses or releases the left modifier keys so they match the flags the controller
    /// had: a modifier whose key event never came, such as one held before the window had the focus.</summary>
    private void Sync(ulong? flags)
    {
        if (flags is not { } wanted) return;
        foreach (var (flag, key) in Modifiers)
        {
            var down = keys.Where(k => KeyMap.FlagOf(k) == flag).ToList();
            if ((wanted & flag) != 0 && down.Count == 0 && Key(key, true)) keys.Add(key);
            else if ((wanted & flag) == 0)
                foreach (var k in down) { Key(k, false); keys.Remove(k); }
        }
    }

    /// <summary>The event's point on the shared display, in the 0–65535 units of the whole desktop.</summary>
    private static (int X, int Y)? Position(InputEvent e)
    {
        if (ScreenSource.Shared is not { } display || e.X is not { } x || e.Y is not { } y) return null;
        int left = GetSystemMetrics(SM_XVIRTUALSCREEN), top = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int width = Math.Max(2, GetSystemMetrics(SM_CXVIRTUALSCREEN)), height = Math.Max(2, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        double px = display.Left + Math.Clamp(x, 0, 1) * (display.Width - 1);
        double py = display.Top + Math.Clamp(y, 0, 1) * (display.Height - 1);
        return ((int)Math.Round((px - left) * 65535 / (width - 1)), (int)Math.Round((py - top) * 65535 / (height - 1)));
    }

    private static Input Mouse((int X, int Y)? at, uint flags, int data) => new()
    {
        Type = INPUT_MOUSE,
        Union = { Mouse = new MouseInput
        {
            Dx = at?.X ?? 0, Dy = at?.Y ?? 0, Data = data,
            Flags = flags | (at is null ? 0 : MOVE | ABSOLUTE | VIRTUALDESK),
        } },
    };

    /// <summary>Buttons 0 left, 1 right, 2 middle, 3 and 4 the side buttons; null leaves the pointer where it is.</summary>
    private static Input Button((int X, int Y)? at, int button, bool down) => button switch
    {
        0 => Mouse(at, down ? LEFTDOWN : LEFTUP, 0),
        1 => Mouse(at, down ? RIGHTDOWN : RIGHTUP, 0),
        2 => Mouse(at, down ? MIDDLEDOWN : MIDDLEUP, 0),
        _ => Mouse(at, down ? XDOWN : XUP, button == 3 ? 1 : 2),   // XBUTTON1, XBUTTON2
    };

    private static Input Wheel(uint flags, double quarter) => Mouse(null, flags, (int)Math.Round(quarter * 4));

    /// <summary>Sends a Mac key code as its PC scan code; false when the key has no PC equivalent.</summary>
    private static bool Key(ushort mac, bool pressed)
    {
        if (KeyMap.MacToPc(mac) is not { } pc) return false;
        Send(new Input
        {
            Type = INPUT_KEYBOARD,
            Union = { Keyboard = new KeyboardInput
            {
                Scan = pc.Scan,
                Flags = KEYEVENTF_SCANCODE | (pc.Extended ? KEYEVENTF_EXTENDEDKEY : 0) | (pressed ? 0 : KEYEVENTF_KEYUP),
            } },
        });
        return true;
    }

    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());
}
