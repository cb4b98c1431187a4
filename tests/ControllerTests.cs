/*
 * Checks the path from a raw Sony report to Xbox state. PadBridge.Send is fed hand-built reports
 * and its output is read back from the virtual pad. SonyPad's choice of layout, its model lookup,
 * hat, axis scaling and button names are tested directly. Report gives a zeroed array of the given
 * length with only the listed bytes set, so any stick, trigger or button byte not listed is zero.
 */
using AcbLauncher.Controller;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Xunit;

namespace AcbLauncher.Tests;

public class ControllerTests
{
    private static byte[] Report(int length, params (int At, byte Value)[] bytes)
    {
        var r = new byte[length];
        foreach (var (at, value) in bytes) r[at] = value;
        return r;
    }

    [Fact]
    public void TheBridgeSendsEachReportToTheVirtualPad()
    {
        // The cast reaches Submitted, which holds the state sent by the last SubmitReport.
        var xbox = (StandInXbox360Controller)new ViGEmClient().CreateXbox360Controller();
        xbox.Connect();

        // DualSense over USB: sticks, L2, R2, then hat up with Cross, Options, PS.
        PadBridge.Send(SonyModel.DualSense,
            Report(64, (0, 0x01), (1, 255), (2, 0), (3, 0), (4, 128), (5, 200), (6, 0), (8, 0x20), (9, 0x20), (10, 0x01)), xbox);
        // Bytes 1 to 4 are the sticks and 5 and 6 the triggers. X axes map 255 to 32767 and 0 to
        // -32768, while Y axes are flipped, so LY byte 0 gives 32767 and RY byte 128 gives -256.
        Assert.Equal(new Dictionary<string, int>
        {
            ["Buttons"] = (int)(XButtons.DPadUp | XButtons.A | XButtons.Start | XButtons.Guide),
            ["LeftThumbX"] = 32767, ["LeftThumbY"] = 32767, ["RightThumbX"] = -32768, ["RightThumbY"] = -256,
            ["LeftTrigger"] = 200, ["RightTrigger"] = 0,
        }, xbox.Submitted);

        // DualShock 4 over Bluetooth (report 0x11, data from byte 3): hat centred with Triangle, L1, R3.
        PadBridge.Send(SonyModel.DualShock4,
            Report(78, (0, 0x11), (3, 128), (4, 255), (5, 255), (6, 0), (7, 0x88), (8, 0x81), (9, 0), (10, 0), (11, 255)), xbox);
        // This layout sits two bytes later than the DualShock 4 USB one: LX byte 3 of 128 gives 0,
        // LY 255 flipped gives -32768, and the triggers come from bytes 10 and 11.
        Assert.Equal(new Dictionary<string, int>
        {
            ["Buttons"] = (int)(XButtons.Y | XButtons.LeftShoulder | XButtons.RightThumb),
            ["LeftThumbX"] = 0, ["LeftThumbY"] = -32768, ["RightThumbX"] = 32767, ["RightThumbY"] = 32767,
            ["LeftTrigger"] = 0, ["RightTrigger"] = 255,
        }, xbox.Submitted);
    }

    // With every byte holding its own index, the triggers tell which layout and offset were used.
    [Theory]
    [InlineData(SonyModel.DualShock4, 0x01, 64, 8, 9)]
    [InlineData(SonyModel.DualShock4, 0x11, 78, 10, 11)]
    [InlineData(SonyModel.DualSense, 0x01, 64, 5, 6)]
    [InlineData(SonyModel.DualSense, 0x31, 78, 6, 7)]
    [InlineData(SonyModel.DualSense, 0x01, 10, 8, 9)]
    public void EachModelAndReportPicksItsLayout(SonyModel model, byte id, int length, byte lt, byte rt)
    {
        // Because byte i holds i, the trigger values read back are their offsets; byte 0 is then
        // overwritten with the report id. A 10-byte DualSense report with id 0x01 is read at 8 and
        // 9, unlike the 64-byte one at 5 and 6.
        var r = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
        r[0] = id;
        var s = SonyPad.Parse(model, r)!.Value;
        Assert.Equal((lt, rt), (s.LT, s.RT));
    }

    [Fact]
    public void UnknownPadsAndReportsGiveNull()
    {
        Assert.Equal(SonyModel.DualSense, SonyPad.ModelOf(0x0CE6));
        Assert.Null(SonyPad.ModelOf(0x0268));
        // The two short DualShock 4 reports are each one byte short of their right trigger at 9 or
        // 11. Id 0x05 is no known report, and 0x11 is not read for a DualSense.
        Assert.Null(SonyPad.Parse(SonyModel.DualShock4, Report(9, (0, 0x01))));
        Assert.Null(SonyPad.Parse(SonyModel.DualShock4, Report(11, (0, 0x11))));
        Assert.Null(SonyPad.Parse(SonyModel.DualShock4, Report(64, (0, 0x05))));
        Assert.Null(SonyPad.Parse(SonyModel.DualSense, Report(78, (0, 0x11))));
    }

    [Fact]
    public void HatFaceButtonsSticksAndNames()
    {
        // Hat values 0 to 7 go clockwise from up, and 8 means centred. In 0xF8 the low nibble 8
        // centres the hat and the high nibble sets all four face buttons.
        XButtons[] hat =
        [
            XButtons.DPadUp, XButtons.DPadUp | XButtons.DPadRight, XButtons.DPadRight, XButtons.DPadDown | XButtons.DPadRight,
            XButtons.DPadDown, XButtons.DPadDown | XButtons.DPadLeft, XButtons.DPadLeft, XButtons.DPadUp | XButtons.DPadLeft,
            XButtons.None,
        ];
        for (var h = 0; h < hat.Length; h++)
            Assert.Equal(hat[h], SonyPad.Parse(SonyModel.DualShock4, Report(64, (0, 0x01), (5, (byte)h)))!.Value.Buttons);
        Assert.Equal(XButtons.X | XButtons.A | XButtons.B | XButtons.Y,
            SonyPad.Parse(SonyModel.DualShock4, Report(64, (0, 0x01), (5, 0xF8)))!.Value.Buttons);

        Assert.Equal((32767, -32768, 32767, -32768, 0),
            (SonyPad.Axis(255), SonyPad.Axis(0), SonyPad.Axis(0, true), SonyPad.Axis(255, true), SonyPad.Axis(128)));

        Assert.Equal("A Up", SonyPad.Describe(XButtons.DPadUp | XButtons.A));
        Assert.Equal("", SonyPad.Describe(XButtons.None));
    }
}
