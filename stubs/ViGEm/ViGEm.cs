/*
 * STAND-IN for the Nefarius.ViGEm.Client package, which the package registry here does not serve,
 * and for the ViGEmBus driver behind it, a device these machines lack. It has the package's
 * assembly name, namespaces and member names, but only the members PadBridge calls. A virtual pad
 * here drives nothing: it keeps the state of its last SubmitReport, so that the bridge's output can
 * be read back. On Windows, swap the project reference for the real package.
 */
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client
{
    public sealed class ViGEmClient : IDisposable
    {
        public IXbox360Controller CreateXbox360Controller() => new StandInXbox360Controller();

        public void Dispose() { }
    }
}

namespace Nefarius.ViGEm.Client.Targets
{
    using Nefarius.ViGEm.Client.Targets.Xbox360;

    public interface IXbox360Controller
    {
        void Connect();
        void Disconnect();
        void SetButtonsFull(ushort buttons);
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
        void SubmitReport();
    }

    /// <summary>A virtual pad that only remembers what it was sent.</summary>
    public sealed class StandInXbox360Controller : IXbox360Controller
    {
        private readonly Dictionary<string, int> _pending = [];

        public bool Connected { get; private set; }
        /// <summary>The last submitted report: "Buttons", then each axis and slider by its name.</summary>
        public IReadOnlyDictionary<string, int> Submitted { get; private set; } = new Dictionary<string, int>();

        public void Connect() => Connected = true;
        public void Disconnect() => Connected = false;
        public void SetButtonsFull(ushort buttons) => _pending["Buttons"] = buttons;
        public void SetAxisValue(Xbox360Axis axis, short value) => _pending[axis.Name] = value;
        public void SetSliderValue(Xbox360Slider slider, byte value) => _pending[slider.Name] = value;
        public void SubmitReport() => Submitted = new Dictionary<string, int>(_pending);
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    public sealed class Xbox360Axis(string name)
    {
        public string Name { get; } = name;
        public static Xbox360Axis LeftThumbX { get; } = new(nameof(LeftThumbX));
        public static Xbox360Axis LeftThumbY { get; } = new(nameof(LeftThumbY));
        public static Xbox360Axis RightThumbX { get; } = new(nameof(RightThumbX));
        public static Xbox360Axis RightThumbY { get; } = new(nameof(RightThumbY));
    }

    public sealed class Xbox360Slider(string name)
    {
        public string Name { get; } = name;
        public static Xbox360Slider LeftTrigger { get; } = new(nameof(LeftTrigger));
        public static Xbox360Slider RightTrigger { get; } = new(nameof(RightTrigger));
    }
}
