using RelayDesktopStreamer.Models;
using System.Windows.Forms;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// Enumerates physical displays for the monitor picker (uses WinForms <see cref="Screen"/>).
/// </summary>
public static class MonitorEnumerator
{
    /// <summary>
    /// Returns all connected displays in a stable order.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var screens = Screen.AllScreens;
        var list = new List<MonitorInfo>(screens.Length);
        // The number in "Monitor N" follows Screen.AllScreens order, so it can differ from the
        // number Windows shows for that display.
        for (var i = 0; i < screens.Length; i++)
        {
            var screen = screens[i];
            var bounds = screen.Bounds;
            list.Add(new MonitorInfo(
                StableId(screen),
                $"Monitor {i + 1}",
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height,
                screen.Primary));
        }

        return list;
    }

    private static string StableId(Screen screen)
    {
        // \\.\DISPLAY1 etc. is stable enough for a session.
        return screen.DeviceName;
    }

    public static MonitorInfo? FindById(string monitorId)
    {
        // Enumerates again on every call, so a monitor unplugged since the list was shown comes
        // back null.
        return GetMonitors().FirstOrDefault(m => m.Id == monitorId);
    }
}
