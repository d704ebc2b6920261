/*
 * Developer aid for --snapshots FOLDER: renders the flyout, the welcome window and each settings
 * page, filled with demo data, to PNG files in the folder.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fennelor.Sync.Api;
using Fennelor.Sync.Engine;

namespace Fennelor.Desktop.Views;

public static class Snapshots
{
    public static async Task RenderAllAsync(AppController controller, string folder)
    {
        Directory.CreateDirectory(folder);

        var vm = new FlyoutViewModel();
        vm.ShowStatus(new SyncStatus(SyncPhase.Idle), DateTimeOffset.Now.AddMinutes(-5));
        vm.ShowStorage([new OrgSummary("demo", "Personal", "Personal", "personal", new StorageUsage(428L << 30, 1L << 40))],
            (1_288_490_188, 312_000_000, 1840));
        vm.SetActivity([ActivityRow.From(new SyncActivity(ActivityKind.Uploaded, "Budget.xlsx", "Personal",
            Path.Combine("Personal", "Budget.xlsx"), null, DateTimeOffset.Now.AddMinutes(-2)), controller.RootPath)]);
        await RenderAsync(new FlyoutWindow(controller, vm), Path.Combine(folder, "flyout.png"));

        await RenderAsync(new WelcomeWindow(controller), Path.Combine(folder, "welcome.png"));

        foreach (var page in new[] { "General", "Account", "Storage", "About" })
        {
            var settings = new SettingsWindow(controller) { DemoMode = true };
            settings.ShowPage(page);
            await RenderAsync(settings, Path.Combine(folder, $"settings-{page.ToLowerInvariant()}.png"));
        }
    }

    // Shown without activation, so the flyout never sees a Deactivated while it closes.
    private static async Task RenderAsync(Window window, string file)
    {
        window.ShowActivated = false;
        window.Show();
        // ApplicationIdle runs after Loaded, layout and render have all been processed.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();

        // The template's root is the client area, background included, without the frame.
        var client = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(client.ActualWidth), (int)Math.Ceiling(client.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(client);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(file)) png.Save(stream);
        window.Close();
    }
}
