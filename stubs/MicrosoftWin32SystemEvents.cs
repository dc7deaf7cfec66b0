// Stand-in for the power events of Microsoft.Win32.SystemEvents, for builds without Windows.
// No power events happen here, so handlers are never called. Not the real Windows API.
namespace Microsoft.Win32;

public enum PowerModes
{
    Resume = 1,
    StatusChange = 2,
    Suspend = 3
}

public sealed class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public static class SystemEvents
{
    public static event PowerModeChangedEventHandler? PowerModeChanged
    {
        add { }
        remove { }
    }
}
