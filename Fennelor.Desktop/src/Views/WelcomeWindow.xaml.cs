/*
 * First-run window: signs in through the browser, shows why if that fails, and on success closes
 * and opens the flyout. Closing the window cancels a sign-in still waiting for the browser.
 */
using System.Windows;
using Fennelor.Desktop.Ui;

namespace Fennelor.Desktop.Views;

public partial class WelcomeWindow : Window
{
    private readonly AppController _app;
    private readonly CancellationTokenSource _closed = new();

    public WelcomeWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        WindowStyling.Apply(this);

        Closed += (_, _) => _closed.Cancel();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            await _app.SignInAsync(_closed.Token);
            Close();
            _app.ShowMain();
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex) { ErrorText.Text = ex.Message; }
        finally { SignInButton.IsEnabled = true; }
    }
}
