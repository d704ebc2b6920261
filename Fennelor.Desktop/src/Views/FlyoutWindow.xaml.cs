using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Forms;

namespace Fennelor.Desktop.Views;

/// <summary>
/// The window that opens when you click the tray icon: placed near the tray icon and dismissed by
/// clicking elsewhere or pressing Escape.
/// </summary>
public partial class FlyoutWindow : Window
{
    private readonly AppController _app;
    private DateTime _hiddenAt = DateTime.MinValue;

    public FlyoutWindow(AppController app, FlyoutViewModel vm)
    {
        _app = app;
        InitializeComponent();

        DataContext = vm;

        Deactivated += (_, _) => HideFlyout();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) HideFlyout();
        };
    }

    public void Toggle()
    {
        if (IsVisible)
        {
            HideFlyout();
            return;
        }

        // Deactivated fires just before the tray click reaches us, which would reopen it.
        if ((DateTime.UtcNow - _hiddenAt).TotalMilliseconds < 300) return;

        ShowFlyout();
    }

    public void ShowFlyout()
    {
        PlaceNearTray();
        Show();
        Activate();
        _app.RefreshStorage();
    }

    private void HideFlyout()
    {
        if (!IsVisible) return;
        _hiddenAt = DateTime.UtcNow;
        Hide();
    }

    // Anchored to the bottom-right of the working area, which on Windows is wherever the taskbar sits.
    private void PlaceNearTray()
    {
        Screen screen = Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        Rectangle area = screen.WorkingArea;
        Rectangle bounds = screen.Bounds;

        if (PresentationSource.FromVisual(this) is null) new WindowInteropHelper(this).EnsureHandle();
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double scaleX = dpi.DpiScaleX;
        double scaleY = dpi.DpiScaleY;

        double left = area.Right / scaleX;
        double top = area.Bottom / scaleY;

        // Taskbar on the left or top instead.
        double leftFallback = area.Left / scaleX;
        double topFallback = area.Top / scaleY;

        Left = area.Left > bounds.Left ? leftFallback : left - Width;
        Top = area.Top > bounds.Top ? topFallback : top - Height;

        // Taskbar on the right.
        if (area.Right < bounds.Right) Left = left - Width;
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        HideFlyout();
        _app.OpenFolder();
    }

    private void OnOpenWeb(object sender, RoutedEventArgs e)
    {
        HideFlyout();
        AppController.Open(AppPaths.Web.ToString());
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        HideFlyout();
        _app.ShowSettings("General");
    }

    private void OnSignIn(object sender, RoutedEventArgs e)
    {
        HideFlyout();
        _app.ShowWelcome();
    }

    private void OnTogglePause(object sender, RoutedEventArgs e) => _app.TogglePause();

    private void OnRestartToUpdate(object sender, RoutedEventArgs e) => _app.RestartToUpdate();

    private async void OnFreeUpSpace(object sender, RoutedEventArgs e) => await _app.FreeUpSpaceAsync();

    // Each activity row shows its file in File Explorer, or its folder when the file is no longer there.
    private void OnActivityClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string path }) return;
        HideFlyout();

        if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
        else if (Path.GetDirectoryName(path) is { } dir && Directory.Exists(dir)) AppController.Open(dir);
        else _app.OpenFolder();
    }
}
