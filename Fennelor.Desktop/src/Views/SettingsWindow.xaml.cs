/*
 * Reads preferences, storage options, account details, organisation usage and update state from
 * the AppController, shows them across four pages chosen by radio buttons, and writes changes back
 * as soon as the user makes them. LoadAsync fills the local values first and only then clears
 * _loading, which each save path checks so that change events raised while the controls are being
 * filled are not written back. Local usage and organisation figures are fetched afterwards, and if
 * either fails, its fields are left blank. Storage options are saved through SaveStorage from the
 * slider, the switch, the days box and on closing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

using Fennelor.Desktop.Ui;

namespace Fennelor.Desktop.Views;

/// <summary>
/// Settings, with a left-hand page list. General holds the preferences that run on this PC; Account
/// holds who is signed in and which Organisation this folder is connected to; Storage holds what the
/// device is using and the on-demand switch; About holds the version and the update control.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppController _app;
    /// <summary>
    /// Starts true so that change events raised by InitializeComponent and by LoadAsync setting the
    /// controls do not save anything.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        WindowStyling.Apply(this);

        Loaded += async (_, _) => await LoadAsync();
        // The days box saves when it loses focus, which closing the window does not make it do.
        Closing += (_, _) => SaveStorage();
    }

    /// <summary>
    /// Any unrecognised page name selects General.
    /// </summary>
    public void ShowPage(string page)
    {
        (page switch
        {
            "Account" => NavAccount,
            "Storage" => NavStorage,
            "About" => NavAbout,
            _ => NavGeneral,
        }).IsChecked = true;
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // The page fields can still be null if this handler runs while InitializeComponent is
        // still building the window.
        if (sender is not RadioButton { Tag: string page } || PageGeneral is null) return;

        PageGeneral.Visibility = page == "General" ? Visibility.Visible : Visibility.Collapsed;
        PageAccount.Visibility = page == "Account" ? Visibility.Visible : Visibility.Collapsed;
        PageStorage.Visibility = page == "Storage" ? Visibility.Visible : Visibility.Collapsed;
        PageAbout.Visibility = page == "About" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task LoadAsync()
    {
        VersionText.Text = $"Version {_app.Host.Version}";
        AboutVersion.Text = $"Fennelor {_app.Host.Version}";
        StartupSwitch.IsChecked = Startup.IsEnabled;
        NotifySwitch.IsChecked = _app.Host.Notifications;
        FolderText.Text = _app.Host.RootPath;

        var options = _app.Host.Options;
        // Shifting right by 30 turns bytes into whole gibibytes and drops any remainder, so
        // 10,737,418,240 bytes shows as 10.
        LimitSlider.Value = options.CacheLimitBytes >> 30;
        LimitText.Text = $"{LimitSlider.Value:0} GB";
        FreeUnusedSwitch.IsChecked = options.FreeUnusedAfter is not null;
        // The fraction of a day is dropped, so 36 hours shows as 1. When the option is off, the
        // box still shows 30 in case the user turns it on.
        DaysBox.Text = ((int)(options.FreeUnusedAfter?.TotalDays ?? 30)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        DaysRow.IsEnabled = FreeUnusedSwitch.IsChecked == true;
        // The local values are in place: what the user changes from here on is saved.
        _loading = false;

        if (_app.Updater.ReadyVersion is { } ready) ShowUpdateReady(ready);

        if (DemoMode) FillDemo();
        else
        {
            if (_app.Host.User is { } user)
            {
                NameText.Text = user.Name;
                EmailText.Text = user.Email;
                // Falls back to the email when the name is blank, so "alex.morgan@x" still gives
                // "AM".
                Initials.Text = InitialsOf(string.IsNullOrWhiteSpace(user.Name) ? user.Email : user.Name);
            }
            DeviceText.Text = $"This PC: {Environment.MachineName}";

            // Signed out or offline, the figures stay empty rather than failing the window.
            try { ShowLocal(await Task.Run(_app.Host.LocalUsage)); }
            catch (Exception) { }
            try
            {
                List<OrgSummary> orgs = await _app.Host.OrganisationsAsync();
                OrgList.ItemsSource = orgs.Select(o => new { o.Name, o.LocalName, o.Kind }).ToList();

                // An organisation with no usage counts as zero. The meter is capped at 100
                // percent, and a zero quota shows an empty meter instead of dividing by zero.
                long used = orgs.Sum(o => o.Usage?.PermanentBytes ?? 0);
                long quota = orgs.Sum(o => o.Usage?.PermanentQuotaBytes ?? 0);
                CloudText.Text = Format.Bytes(used);
                CloudMeter.Value = quota > 0 ? Math.Min(100.0, used * 100.0 / quota) : 0;
                CloudPlan.Text = quota > 0 ? $"of {Format.Bytes(quota)} on your plan" : "";
            }
            catch (Exception) { }
        }
    }

    internal bool DemoMode { get; init; }

    // For screenshots and previews.
    private void FillDemo()
    {
        NameText.Text = "Alex Morgan";
        EmailText.Text = "alex@harbourstudio.example";
        Initials.Text = "AM";
        OrgList.ItemsSource = new[]
        {
            new { Name = "Personal", LocalName = "Personal", Kind = "Personal" },
            new { Name = "Harbour Studio", LocalName = "Harbour Studio", Kind = "Business" },
        };

        CloudText.Text = "428 GB";
        CloudMeter.Value = 41.8;
        CloudPlan.Text = "of 1 TB on your plan";

        ShowLocal((DownloadedBytes: 1_288_490_188, PinnedBytes: 312_000_000, Files: 1840));
    }

    private void ShowLocal((long DownloadedBytes, long PinnedBytes, int Files) local)
    {
        long limit = _app.Host.Options.CacheLimitBytes;

        LocalText.Text = Format.Bytes(local.DownloadedBytes);
        // With 1,288,490,188 bytes downloaded and a limit of 10,737,418,240, the meter reads about
        // 12.0.
        LocalMeter.Value = limit > 0 ? Math.Min(100.0, local.DownloadedBytes * 100.0 / limit) : 0;
        LocalDetail.Text = local.PinnedBytes > 0
            ? $"{Format.Bytes(local.PinnedBytes)} kept on this device · {local.Files} files in Fennelor"
            : $"{local.Files} files in Fennelor, downloaded as you open them";
    }

    private static string InitialsOf(string name)
    {
        // Splitting on spaces, '@' and '.' and keeping the first letter of at most two parts gives
        // "AM" for both "Alex Morgan" and "alex.morgan@host". A name with no usable parts gives an
        // empty string.
        string[] parts = name.Split(new[] { ' ', '@', '.' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    private void OnStartupChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Startup.Set(StartupSwitch.IsChecked == true);
    }

    private void OnNotifyChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Host.SaveNotifications(NotifySwitch.IsChecked == true);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e) => _app.OpenFolder();

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(this,
                "Sign out of Fennelor on this PC?\n\nSyncing stops and Fennelor leaves File Explorer. Files already downloaded stay on this PC.",
                "Sign out", MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
        // Closing first raises Closing, so pending storage settings are saved before the sign-out
        // runs.
        Close();
        await _app.SignOutAsync();
    }

    private void SaveStorage()
    {
        if (_loading) return;
        // When the switch is on, the number is clamped to 1–365, so "500" saves 365 and unreadable
        // text saves 30. When the switch is off, null is saved.
        int? days = FreeUnusedSwitch.IsChecked == true
            ? int.TryParse(DaysBox.Text, out int d) ? Math.Clamp(d, 1, 365) : 30
            : null;
        _app.Host.SaveStorageSettings((long)LimitSlider.Value, days);
    }

    private void OnLimitChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent, before LimitText has been assigned.
        if (LimitText is null) return;
        LimitText.Text = $"{e.NewValue:0} GB";
        SaveStorage();
    }

    private void OnFreeUnusedChanged(object sender, RoutedEventArgs e)
    {
        if (DaysRow is null) return;
        DaysRow.IsEnabled = FreeUnusedSwitch.IsChecked == true;
        SaveStorage();
    }

    private void OnDaysChanged(object sender, RoutedEventArgs e)
    {
        // Rewrites the box with the clamped value, so "0" becomes "1" and what the user sees
        // matches what SaveStorage will save.
        DaysBox.Text = (int.TryParse(DaysBox.Text, out int d) ? Math.Clamp(d, 1, 365) : 30)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        SaveStorage();
    }

    private async void OnFreeNow(object sender, RoutedEventArgs e)
    {
        // Disabled while the await runs, so a second click cannot start another run.
        FreeNowButton.IsEnabled = false;
        FreeNowText.Text = "Freeing up space…";

        long freed = await _app.Host.FreeUpSpaceAsync();
        FreeNowText.Text = freed > 0
            ? $"Freed {Format.Bytes(freed)}. Your files are still in the folder."
            : "Nothing to free: everything downloaded is kept on this device or in use.";

        // Usage is read again on a worker thread so the figures reflect what was just freed.
        ShowLocal(await Task.Run(_app.Host.LocalUsage));
        FreeNowButton.IsEnabled = true;
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        UpdateText.Text = "Checking…";
        // When an update is ready, the status text returned here is replaced straight away by the
        // ready message below.
        UpdateText.Text = await _app.Updater.CheckAsync();

        if (_app.Updater.ReadyVersion is { } ready) ShowUpdateReady(ready);

        CheckButton.IsEnabled = true;
    }

    private void ShowUpdateReady(string version)
    {
        UpdateText.Text = $"Version {version} is ready. Restart Fennelor to finish updating.";
        RestartButton.Visibility = Visibility.Visible;
    }

    private void OnRestartToUpdate(object sender, RoutedEventArgs e) => _app.RestartToUpdate();

    private void OnOpenLog(object sender, RoutedEventArgs e) => AppController.Open(AppPaths.Log);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
