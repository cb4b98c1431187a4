/*
 * Xbox mode: each plugged-in PlayStation pad becomes a virtual Xbox 360 pad through the ViGEmBus
 * driver, so a game that only reads XInput sees it. FindSonyPads lists the Sony HID devices that
 * SonyPad knows; Start plugs in one virtual pad per Sony pad and reads that pad's raw reports on a
 * thread of its own; Send turns each report into the virtual pad's state.
 */
using HidSharp;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace AcbLauncher.Controller;

/// <summary>One plugged-in Sony pad.</summary>
public sealed record SonyDevice(SonyModel Model, bool Bluetooth, HidDevice Device)
{
    public string Name => SonyPad.NameOf(Model);
}

public sealed class PadBridge(Action<string> log)
{
    private ViGEmClient? _client;
    private readonly List<(HidStream Stream, IXbox360Controller Xbox)> _pads = [];

    public bool Running { get; private set; }

    public static List<SonyDevice> FindSonyPads()
    {
        try
        {
            return DeviceList.Local.GetHidDevices(SonyPad.SonyVendorId)
                .Select(d => (d, model: SonyPad.ModelOf(d.ProductID)))
                .Where(x => x.model != null)
                // Over Bluetooth the pads send a longer input report than the 64 bytes of USB.
                .Select(x => new SonyDevice(x.model!.Value, x.d.GetMaxInputReportLength() > 64, x.d))
                .ToList();
        }
        catch (Exception)
        {
            return [];      // no HID access on this machine
        }
    }

    /// <summary>Whether the ViGEmBus driver answers.</summary>
    public static bool DriverInstalled()
    {
        try
        {
            using var client = new ViGEmClient();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Plugs in a virtual Xbox pad for each Sony pad; throws when that cannot be done.</summary>
    public void Start()
    {
        var pads = FindSonyPads();
        if (pads.Count == 0) throw new InvalidOperationException("no PlayStation controller found");
        try
        {
            _client = new ViGEmClient();
            foreach (var pad in pads)
            {
                var stream = pad.Device.Open();
                stream.ReadTimeout = Timeout.Infinite;
                var xbox = _client.CreateXbox360Controller();
                xbox.Connect();
                _pads.Add((stream, xbox));
                new Thread(() => Read(pad, stream, xbox)) { IsBackground = true, Name = pad.Name }.Start();
                log($"Controller: {pad.Name} is now an Xbox controller.");
            }
        }
        catch
        {
            Stop();
            throw;
        }
        Running = true;
    }

    public void Stop()
    {
        Running = false;
        foreach (var (stream, xbox) in _pads)
        {
            stream.Dispose();
            xbox.Disconnect();
        }
        _pads.Clear();
        _client?.Dispose();
        _client = null;
    }

    private void Read(SonyDevice pad, HidStream stream, IXbox360Controller xbox)
    {
        var report = new byte[pad.Device.GetMaxInputReportLength()];
        try
        {
            while (true) Send(pad.Model, report.AsSpan(0, stream.Read(report)), xbox);
        }
        catch (Exception e)
        {
            // Stop closes the stream under a running read; only an unplugged pad is worth a line.
            if (Running) log($"Controller: {pad.Name} stopped ({e.Message}).");
        }
    }

    /// <summary>Hands one raw report to the virtual pad; a report that SonyPad cannot read is skipped.</summary>
    internal static void Send(SonyModel model, ReadOnlySpan<byte> report, IXbox360Controller xbox)
    {
        if (SonyPad.Parse(model, report) is not { } s) return;
        xbox.SetButtonsFull((ushort)s.Buttons);     // XButtons holds XInput's own bits
        xbox.SetAxisValue(Xbox360Axis.LeftThumbX, s.LX);
        xbox.SetAxisValue(Xbox360Axis.LeftThumbY, s.LY);
        xbox.SetAxisValue(Xbox360Axis.RightThumbX, s.RX);
        xbox.SetAxisValue(Xbox360Axis.RightThumbY, s.RY);
        xbox.SetSliderValue(Xbox360Slider.LeftTrigger, s.LT);
        xbox.SetSliderValue(Xbox360Slider.RightTrigger, s.RT);
        xbox.SubmitReport();
    }
}
