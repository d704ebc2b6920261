/*
 * WPF application object; its constructor loads the resources declared in App.xaml.
 */
using System.Windows;

namespace Fennelor.Desktop;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }
}
