/*
 * Entry point. It hands lifecycle arguments to Velopack, then either renders snapshots and exits,
 * or keeps one instance per user, sets up error logging and the controller, and runs the WPF app.
 * A second launch signals the first instance through a named event and exits.
 */
using System.Windows;

namespace Fennelor.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack first: the installer, updater and uninstaller re-launch this executable with lifecycle
        // arguments, which must be handled before anything else starts.
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Uninstall())
            .Run();

        // Created before the snapshot branch, so both paths log to the same file.
        var log = new Logger(AppPaths.Log);

        // Developer aid: render every screen and exit.
        var snap = Array.IndexOf(args, "--snapshots");
        // --snapshots only takes effect with an argument after it, which is passed to
        // RenderAllAsync; without one the app starts normally.
        if (snap >= 0 && snap + 1 < args.Length)
        {
            var demo = new App();
            var demoController = new AppController(demo, log, true);
            demo.Startup += async (_, _) =>
            {
                await Views.Snapshots.RenderAllAsync(demoController, args[snap + 1]);
                demoController.Dispose();
                demo.Shutdown();
            };
            demo.Run();
            return;
        }

        // One per user. A second launch just brings the first one forward and exits.
        using var singleInstance = new Mutex(true, @"Local\Fennelor-" + Environment.UserName, out var first);
        // Named per user like the mutex; auto-reset, so each Set wakes the listener thread once.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Fennelor-Show-" + Environment.UserName);
        // first is false when another process already owns the mutex.
        if (!first)
        {
            showEvent.Set();
            return;
        }

        log.Write($"Fennelor {typeof(Program).Assembly.GetName().Version?.ToString(3)} starting (Core: {AppPaths.Core}).");
        // This only logs the error; the process still terminates.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Write($"Fatal error: {e.ExceptionObject}");

        var app = new App();
        app.DispatcherUnhandledException += (_, e) =>
        {
            log.Write($"Unexpected error: {e.Exception}");
            // Marking UI-thread exceptions handled keeps the tray app running after an error.
            e.Handled = true;
        };
        var controller = new AppController(app, log, background: args.Contains("--background"));

        var thread = new Thread(() =>
        {
            // Blocks until a later launch sets the event, then queues ShowMain on the UI thread;
            // IsBackground lets the process exit while this loop is still waiting.
            while (showEvent.WaitOne())
                app.Dispatcher.BeginInvoke(controller.ShowMain);
        }) { IsBackground = true, Name = "single-instance" };
        thread.Start();

        // StartAsync runs from the Startup event, once the dispatcher is running.
        app.Startup += async (_, _) => await controller.StartAsync();
        app.Run();
    }

    private static void Uninstall()
    {
        // Each step has its own try, so a failure in one does not skip the other during uninstall.
        try { Sync.Windows.SyncRootRegistrar.UnregisterAll(); } catch (Exception) { }
        try { Startup.Set(false); } catch (Exception) { }
    }
}
