using System.Runtime.InteropServices;

namespace Albatross.Platform;

/// <summary>Keeps the machine awake while a session runs or when the user asked for
/// it, and keeps the screen on during a session.</summary>
public static class Power
{
    private const uint Continuous = 0x80000000;
    private const uint SystemRequired = 0x00000001;
    private const uint DisplayRequired = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static void Update(bool session)
    {
        // Continuous makes the state persist until the next call, so a call with no other flag
        // clears an earlier request.
        uint flags = Continuous;
        if (session || Settings.Current.KeepAwake)
            flags |= SystemRequired;
        if (session)
            flags |= DisplayRequired;
        SetThreadExecutionState(flags);
    }
}
