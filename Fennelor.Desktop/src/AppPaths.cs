/*
 * Builds the per-user locations the app uses: data, session and log files under local app data,
 * icons beside the executable, the default sync folder in the user profile, and the two service
 * base addresses.
 */
using System.IO;

namespace Fennelor.Desktop;

// Per-user: the installer is per-user and Cloud Files sync roots are a per-user feature on Windows,
// so LocalApplicationData is the right home for everything here.
public static class AppPaths
{
    /// <summary>
    /// Data and DefaultRoot are computed once when the type is first used; the file paths are
    /// rebuilt from them on each read.
    /// </summary>
    public static string Data { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fennelor");

    public static string Tokens => Path.Combine(Data, "session.bin");

    public static string Log => Path.Combine(Data, "logs", "fennelor.log");

    // Icons shipped beside the executable.
    public static string Icon => Path.Combine(AppContext.BaseDirectory, "fennelor.ico");
    public static string ExplorerIcon => Path.Combine(AppContext.BaseDirectory, "explorer.ico");

    /// <summary>
    /// The default sync root sits directly in the user profile, not under Data.
    /// </summary>
    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Fennelor");

    // Can be overridden through the environment, e.g. for staging.
    public static Uri Core { get; } = new(
        Environment.GetEnvironmentVariable("FENNELOR_CORE_URL") ?? "https://auth.cloudsync.example");

    /// <summary>
    /// Like Core, an environment variable read once at type initialisation overrides the built-in
    /// address, and its value must parse as an absolute Uri.
    /// </summary>
    public static Uri Web { get; } = new(
        Environment.GetEnvironmentVariable("FENNELOR_WEB_URL") ?? "https://cloud.cloudsync.example");
}
