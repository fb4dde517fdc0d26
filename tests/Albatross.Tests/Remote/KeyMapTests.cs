using Albatross.Core;

namespace Albatross.Tests.Remote;

/// <summary>Keys typed on a Mac reach a PC as scan codes and come back as the same Mac key codes.</summary>
public class KeyMapTests {
    [Fact]
    public void MacCommand_IsCtrl_AndMacControl_IsTheWindowsKey() {
        Assert.Equal(new KeyMap.PcKey(29, false), KeyMap.MacToPc(KeyMap.MacCommand));
        Assert.Equal(new KeyMap.PcKey(91, true), KeyMap.MacToPc(KeyMap.MacControl));
    }

    [Fact]
    public void EveryMappedMacKey_ComesBackFromThePc() {
        // Round trip over Mac codes 0–127; codes with no PC key are skipped.
        for (ushort mac = 0; mac < 128; mac++)
            if (KeyMap.MacToPc(mac) is { } pc)
                Assert.Equal(mac, KeyMap.PcToMac(pc.Scan, pc.Extended));
    }

    [Fact]
    public void UnmappedKeys_GiveNull_AndTheContextMenuKeyExistsOnlyFromThePc() {
        Assert.Null(KeyMap.MacToPc(KeyMap.MacFunction));
        Assert.Null(KeyMap.PcToMac(0x7F, false));
        // 110 only comes from the PC and maps to nothing going out, so the round trip never covers
        // it.
        Assert.Equal((ushort)110, KeyMap.PcToMac(0x5D, true));
        Assert.Null(KeyMap.MacToPc(110));
    }

    [Fact]
    public void ModifierFlags_AreSharedByLeftAndRight_AndCapsLockHasNone() {
        Assert.Equal(KeyMap.FlagCommand, KeyMap.FlagOf(KeyMap.MacRightCommand));
        Assert.Equal(KeyMap.FlagOf(KeyMap.MacShift), KeyMap.FlagOf(KeyMap.MacRightShift));
        // Right and left modifiers share one flag; Caps Lock gives 0.
        Assert.Equal(0UL, KeyMap.FlagOf(KeyMap.MacCapsLock));
    }
}
