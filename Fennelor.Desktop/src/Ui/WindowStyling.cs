/*
 * What every Fennelor window shares: the app's icon in its title bar and taskbar button.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace Fennelor.Desktop.Ui;

public static class WindowStyling
{
    public static void Apply(Window window)
    {
        if (File.Exists(AppPaths.Icon)) window.Icon = BitmapFrame.Create(new Uri(AppPaths.Icon));
    }
}
