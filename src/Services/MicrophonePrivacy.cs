using Microsoft.Win32;
using System.Diagnostics;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// Read-only inspection of the Windows microphone consent store, used to tell whether
/// Windows privacy settings keep desktop applications from capturing the microphone.
/// </summary>
public static class MicrophonePrivacy
{
    // Only read; this never changes the user's privacy settings.
    private const string ConsentStorePath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>
    /// True when the microphone consent store denies Windows desktop applications outright.
    ///
    /// <para>Only an explicit <c>Deny</c> on a value this reads is reported.</para>
    /// </summary>
    public static bool IsBlockedForDesktopApps()
    {
        // Either a machine-wide Deny or a Deny for the user's non-packaged apps counts as blocked;
        // a missing key or value counts as allowed.
        return IsDeny(Registry.LocalMachine, ConsentStorePath)
               || IsDeny(Registry.CurrentUser,
                   ConsentStorePath + @"\NonPackaged");
    }

    private static bool IsDeny(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return string.Equals(key?.GetValue("Value") as string, "Deny",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Reading the store must never be what makes capture fail.
            Trace.WriteLine($"[MicrophonePrivacy] Couldn't read {root.Name}\\{path}: {ex}");
            // Any read failure reports "not blocked", so a capture attempt is still made.
            return false;
        }
    }
}
