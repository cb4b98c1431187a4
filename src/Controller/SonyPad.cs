/*
 * Turns raw reports from plugged-in DualShock 4 and DualSense pads into the same PadState that
 * XInput gives, and names pressed buttons. ModelOf maps a product id to a model, and Parse uses
 * that model and the report's first byte and length to pick a byte offset. The layout methods then
 * pull nine bytes from that offset and pass them to Build in one fixed order: sticks, three button
 * bytes, then triggers. Build decodes the d-pad hat and the button bits into XButtons and scales
 * the sticks through Axis.
 */
namespace AcbLauncher.Controller;

// What a plugged-in PlayStation pad sends over its raw hid interface, read as gamepad input.
public enum SonyModel { DualShock4, DualSense }

/// <summary>
/// The two Sony pads a USB cable brings to a PC: a PlayStation 4's DualShock 4
/// and a PlayStation 5's DualSense. Recognising them and naming what they send
/// always lives in one place.
/// </summary>
public static class SonyPad
{
    public const int SonyVendorId = 0x054C;

    /// <summary>
    /// Any product id not listed gives null, so a caller can tell a supported pad from any other
    /// Sony device.
    /// </summary>
    public static SonyModel? ModelOf(int productId) => productId switch
    {
        0x05C4 or 0x09CC or 0x0BA0 => SonyModel.DualShock4,   // CUH-ZCT1, CUH-ZCT2, wireless adapter
        0x0CE6 or 0x0DF2 => SonyModel.DualSense,              // DualSense, DualSense Edge
        _ => null,
    };

    public static string NameOf(SonyModel m) => m == SonyModel.DualSense ? "PS5 DualSense" : "PS4 DualShock 4";

    // The first byte names the report; for the DualSense its length also decides the layout.
    // Only the bytes of one packet are looked at, any extra bytes behind them are ignored,
    // so nothing is ever copied or allocated.
    public static PadState? Parse(SonyModel model, ReadOnlySpan<byte> r)
    {
        // Ten bytes is the least that Ds4Layout at offset 1 needs, since it reads up to r[9].
        if (r.Length < 10) return null;
        var id = r[0];
        if (model == SonyModel.DualSense)
        {
            if (id == 0x01 && r.Length > 20) return DualSenseLayout(r, 1); // data inset by one byte
            if (id == 0x31 && r.Length >= 12) return DualSenseLayout(r, 2); // data inset by two
            if (id == 0x01) return Ds4Layout(r, 1);  // a short report uses the DualShock 4 layout
            return null;
        }
        if (id == 0x01) return Ds4Layout(r, 1);
        // At offset 3 the layout reads up to r[11], which is why this report needs at least 12
        // bytes.
        if (id == 0x11 && r.Length >= 12) return Ds4Layout(r, 3);
        return null;
    }

    private static PadState Ds4Layout(ReadOnlySpan<byte> r, int b) =>
        Build(r[b], r[b + 1], r[b + 2], r[b + 3], r[b + 4], r[b + 5], r[b + 6], r[b + 7], r[b + 8]);

    /// <summary>
    /// In this layout the trigger bytes come before the button bytes, so the arguments are passed
    /// in a different order to give Build the same inputs.
    /// </summary>
    private static PadState DualSenseLayout(ReadOnlySpan<byte> r, int b) =>
        Build(r[b], r[b + 1], r[b + 2], r[b + 3], r[b + 7], r[b + 8], r[b + 9], r[b + 4], r[b + 5]);

    private static PadState Build(byte lx, byte ly, byte rx, byte ry, byte b0, byte b1, byte b2, byte l2, byte r2)
    {
        var b = XButtons.None;
        // Hat values 8 to 15 mean the d-pad is centred, so no direction bit is set.
        b |= (b0 & 0x0F) switch   // d-pad is a hat: 0=up, 1=up-right, diagonals carry both bits
        {
            0 => XButtons.DPadUp,
            1 => XButtons.DPadUp | XButtons.DPadRight,
            2 => XButtons.DPadRight,
            3 => XButtons.DPadDown | XButtons.DPadRight,
            4 => XButtons.DPadDown,
            5 => XButtons.DPadDown | XButtons.DPadLeft,
            6 => XButtons.DPadLeft,
            7 => XButtons.DPadUp | XButtons.DPadLeft,
            _ => XButtons.None,
        };
        if ((b0 & 0x10) != 0) b |= XButtons.X;            // Square
        if ((b0 & 0x20) != 0) b |= XButtons.A;            // Cross
        if ((b0 & 0x40) != 0) b |= XButtons.B;            // Circle
        if ((b0 & 0x80) != 0) b |= XButtons.Y;            // Triangle
        if ((b1 & 0x01) != 0) b |= XButtons.LeftShoulder;
        if ((b1 & 0x02) != 0) b |= XButtons.RightShoulder;
        if ((b1 & 0x10) != 0) b |= XButtons.Back;         // Create, Options is 0x20
        if ((b1 & 0x20) != 0) b |= XButtons.Start;
        if ((b1 & 0x40) != 0) b |= XButtons.LeftThumb;
        if ((b1 & 0x80) != 0) b |= XButtons.RightThumb;
        if ((b2 & 0x01) != 0) b |= XButtons.Guide;
        // Only the Y axes are inverted, so pushing a stick up gives a positive value; the triggers
        // pass through unchanged as 0..255.
        return new PadState(b, Axis(lx), Axis(ly, true), Axis(rx), Axis(ry, true), l2, r2);
    }

    // 0..255 with 128 centre becomes a signed 16-bit stick value, clamped to its range.
    public static short Axis(byte v, bool invert = false)
    {
        int x = v - 128;
        if (invert) x = -x - 1;                       // Y comes out upside down raw
        // Positive and negative halves are scaled apart so both ends reach the full range: 255
        // gives 127*32767/127 = 32767, 0 gives -128*32768/128 = -32768, and 0 inverted becomes 127
        // and so 32767.
        return (short)Math.Clamp(x >= 0 ? x * 32767 / 127 : x * 32768 / 128, short.MinValue, short.MaxValue);
    }

    public static string Describe(XButtons b)
    {
        if (b == XButtons.None) return "";
        var names = new List<string>();
        // Names are added in this fixed order whatever order the bits are in, so A with DPadUp
        // always reads "A Up", and no buttons give an empty string.
        void Add(XButtons f, string n) { if ((b & f) != 0) names.Add(n); }
        Add(XButtons.A, "A"); Add(XButtons.B, "B"); Add(XButtons.X, "X"); Add(XButtons.Y, "Y");
        Add(XButtons.LeftShoulder, "LB"); Add(XButtons.RightShoulder, "RB");
        Add(XButtons.Back, "Back"); Add(XButtons.Start, "Start"); Add(XButtons.Guide, "Guide");
        Add(XButtons.LeftThumb, "LS"); Add(XButtons.RightThumb, "RS");
        Add(XButtons.DPadUp, "Up"); Add(XButtons.DPadDown, "Down"); Add(XButtons.DPadLeft, "Left"); Add(XButtons.DPadRight, "Right");
        return string.Join(" ", names);
    }
}
