/*
 * Reads controller slots 0 to 3 through the native XInput runtime and returns their state as
 * PadState, the same type the Sony parser builds. XButtons holds the button bits that both sources
 * share.
 */
using System.Runtime.InteropServices;

namespace AcbLauncher.Controller;

/// <summary>
/// The values follow XInput's own button bitmask, so Read can cast the raw ushort straight to
/// XButtons.
/// </summary>
[Flags]
public enum XButtons : ushort
{
    None = 0, DPadUp = 0x01, DPadDown = 0x02, DPadLeft = 0x04, DPadRight = 0x08,
    Start = 0x10, Back = 0x20, LeftThumb = 0x40, RightThumb = 0x80,
    LeftShoulder = 0x100, RightShoulder = 0x200, Guide = 0x400,
    A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000,
}

/// <summary>One reading of a pad: buttons, sticks (up and right are positive), triggers 0..255.</summary>
public readonly record struct PadState(XButtons Buttons, short LX, short LY, short RX, short RY, byte LT, byte RT);

public static partial class XInput
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Gamepad
    {
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct State { public uint PacketNumber; public Gamepad Gamepad; }

    [LibraryImport("xinput1_4.dll", SetLastError = false)]
    private static partial uint XInputGetState(uint user, out State state);

    /// <summary>Current state of a controller slot (0-3)</summary>
    public static PadState? Read(int slot)
    {
        try
        {
            // A nonzero result means the slot has no controller or could not be read, and either
            // case gives null.
            if (XInputGetState((uint)slot, out var s) != 0) return null;
            var g = s.Gamepad;
            return new PadState((XButtons)g.Buttons, g.ThumbLX, g.ThumbLY, g.ThumbRX, g.ThumbRY,
                g.LeftTrigger, g.RightTrigger);
        }
        catch (DllNotFoundException) { return null; }          // no runtime
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>Slots that have a controller connected</summary>
    public static List<int> ConnectedSlots() => Enumerable.Range(0, 4).Where(i => Read(i) is not null).ToList();
}
