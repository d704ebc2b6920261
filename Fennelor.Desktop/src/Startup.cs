/*
 * Turns launch at login on or off by writing or deleting a value under the current user's Run key.
 * The stored command quotes the process path, so spaces survive, and adds --background so the app
 * starts quietly in the tray.
 */
using Microsoft.Win32;

namespace Fennelor.Desktop;

// Run at login through the per-user Run key, so syncing keeps working after a restart.
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Fennelor";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Counts as enabled when the value exists, whatever path it holds.
            return key?.GetValue(Name) is not null;
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }
}
