using System.Diagnostics;
using Microsoft.Win32;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// "Start with Windows": an entry for this exe under the current user's Run key. Its command
/// carries <see cref="StartupArgument"/>, so a launch at sign-in can be told from one by hand.
/// </summary>
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RelayDesktopStreamer";
    private const string StartupArgument = "--startup";

    /// <summary>True when Windows started this instance at sign-in.</summary>
    public static bool LaunchedByWindowsStartup { get; } =
        Environment.GetCommandLineArgs().Skip(1).Contains(StartupArgument, StringComparer.OrdinalIgnoreCase);

    private static string Command => $"\"{Environment.ProcessPath}\" {StartupArgument}";

    /// <summary>True when the Run key has an entry for this app.</summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(ValueName) is string;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[StartupRegistration] Couldn't read the Run key: {ex.Message}");
            return false;
        }
    }

    /// <summary>Adds or removes the entry; false when Windows refuses.</summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
                key.SetValue(ValueName, Command);
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[StartupRegistration] Couldn't change the Run key: {ex.Message}");
            return false;
        }
    }

    /// <summary>Points an existing entry at where the app runs now, e.g. after it was moved or updated.</summary>
    public static void RefreshPath()
    {
        if (IsEnabled())
        {
            SetEnabled(true);
        }
    }
}
