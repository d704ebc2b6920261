/*
 * Turns sync-engine data into what the flyout binds to. ActivityRow.From maps each SyncActivity to
 * an icon, a one-line summary and a full path under the sync root, and FlyoutViewModel holds the
 * bindable status, activity list and storage figures. Callers feed it through ShowStatus,
 * SetActivity with rows built by From, and ShowStorage. Each of these pushes values through
 * Observable's Set and raises change notices for the computed properties that depend on them.
 * Icons and brushes come from the current application's resources, so those must be loaded before
 * any row or view model is built.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Fennelor.Desktop.Ui;
using Fennelor.Sync.Engine;

namespace Fennelor.Desktop.Views;

/// <summary>
/// One line of recent activity, as the flyout shows it.
/// </summary>
public sealed class ActivityRow
{
    public required Geometry Icon { get; init; }
    public required string Name { get; init; }
    public required string Meta { get; init; }
    /// <summary>Secondary line: what a rename came from, or why a file didn't sync.</summary>
    public string? Detail { get; init; }
    /// <summary>Where it lives on this PC, for revealing the item in Explorer.</summary>
    public required string FullPath { get; init; }
    public bool IsProblem { get; init; }

    public static ActivityRow From(SyncActivity a, string root)
    {
        // Any kind not listed, Failed included, falls to the alert icon and "Not synced".
        // Downloaded reads as "Opened".
        var (icon, verb) = a.Kind switch
        {
            ActivityKind.Uploaded => ("Icon.Upload", "Uploaded"),
            ActivityKind.Added => ("Icon.Cloud", "Added"),
            ActivityKind.Updated => ("Icon.Sync", "Updated"),
            ActivityKind.Downloaded => ("Icon.Download", "Opened"),
            ActivityKind.Renamed => ("Icon.Rename", "Renamed"),
            ActivityKind.Deleted => ("Icon.Trash", "Moved to trash"),
            ActivityKind.Conflicted => ("Icon.Copy", "Kept both versions"),
            _ => ("Icon.Alert", "Not synced"),
        };
        // A null or empty folder adds nothing, so an item at the root reads as verb then time,
        // with no empty separator between them.
        var folder = string.IsNullOrEmpty(a.Folder) ? "" : $" · {a.Folder}";
        // For a rename, Detail holds the old name and is shown as "Was " plus that name. Other
        // kinds pass their detail through unchanged, null included.
        return new ActivityRow
        {
            Icon = (Geometry)Application.Current.FindResource(icon),
            Name = a.Name,
            Meta = $"{verb}{folder} · {Ui.Format.Ago(a.At)}",
            Detail = a.Kind == ActivityKind.Renamed && a.Detail is { } from ? $"Was {from}" : a.Detail,
            FullPath = Path.Combine(root, a.RelativePath),
            IsProblem = a.Kind is ActivityKind.Conflicted or ActivityKind.Failed,
        };
    }
}

/// <summary>What the flyout's pieces bind to, kept apart from the window itself.</summary>
public sealed class FlyoutViewModel : Observable
{
    /// <summary>
    /// Both helpers cast the resource by key. A missing key makes FindResource throw rather than
    /// return null.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    private static Geometry G(string key) => (Geometry)Application.Current.FindResource(key);

    private string _title = "Starting.";
    public string Title { get => _title; private set => Set(ref _title, value); }

    private string _detail = "Connecting to Fennelor.";
    public string Detail { get => _detail; private set => Set(ref _detail, value); }

    /// <summary>
    /// These initialisers call G and B, so constructing the view model also needs the application
    /// resources in place.
    /// </summary>
    private Geometry _statusIcon = G("Icon.Sync");
    public Geometry StatusIcon { get => _statusIcon; private set => Set(ref _statusIcon, value); }

    private Brush _statusTint = B("Status.InfoTint");
    public Brush StatusTint { get => _statusTint; private set => Set(ref _statusTint, value); }

    private Brush _statusInk = B("Status.Info");
    public Brush StatusInk { get => _statusInk; private set => Set(ref _statusInk, value); }

    /// <summary>
    /// Stored as a fraction, so 0.42 is exposed as 42 for a percentage bar. Null hides the bar and
    /// reads as 0.
    /// </summary>
    private double? _progress;
    public double Progress => _progress.GetValueOrDefault() * 100;
    public bool ShowProgress => _progress is not null;

    private bool _paused;
    public bool IsPaused
    {
        get => _paused;
        // PauseLabel and PauseIcon are computed, so they are re-announced only when Set reports an
        // actual change.
        private set { if (Set(ref _paused, value)) { Raise(nameof(PauseLabel)); Raise(nameof(PauseIcon)); } }
    }
    public string PauseLabel => IsPaused ? "Resume" : "Pause";
    public Geometry PauseIcon => G(IsPaused ? "Icon.Play" : "Icon.Pause");

    private bool _signedOut;
    public bool IsSignedOut
    {
        get => _signedOut;
        private set { if (Set(ref _signedOut, value)) Raise(nameof(IsSignedIn)); }
    }
    public bool IsSignedIn => !IsSignedOut;

    public ObservableCollection<ActivityRow> Activity { get; } = new();
    public bool HasActivity => Activity.Count > 0;
    public bool NoActivity => Activity.Count == 0;

    private string _cloudUsage = "";
    public string CloudUsage { get => _cloudUsage; private set => Set(ref _cloudUsage, value); }

    private double _cloudPercent;
    public double CloudPercent { get => _cloudPercent; private set => Set(ref _cloudPercent, value); }

    private bool _hasCloudUsage;
    public bool HasCloudUsage { get => _hasCloudUsage; private set => Set(ref _hasCloudUsage, value); }

    private string _localUsage = "";
    public string LocalUsage { get => _localUsage; private set => Set(ref _localUsage, value); }

    private string? _updateReady;
    /// <summary>The version waiting to install, if there is one.</summary>
    public string? UpdateReady { get => _updateReady; set { if (Set(ref _updateReady, value)) Raise(nameof(HasUpdate)); } }
    public bool HasUpdate => _updateReady is not null;

    public void ShowStatus(SyncStatus s, DateTimeOffset? lastSynced)
    {
        IsPaused = s.Phase == SyncPhase.Paused;
        IsSignedOut = s.Phase == SyncPhase.SignedOut;
        // Progress is kept only while syncing. Both properties are raised by hand because neither
        // goes through Set. In the switch below, one pending upload gives "Syncing 1 file." and
        // three give "Syncing 3 files.", while an activity text takes precedence over either.
        _progress = s.Phase == SyncPhase.Syncing ? s.Progress : null;
        Raise(nameof(Progress));
        Raise(nameof(ShowProgress));

        (Title, Detail, StatusIcon, StatusTint, StatusInk) = s.Phase switch
        {
            SyncPhase.Idle => (
                "Your files are up to date.",
                lastSynced is { } t ? $"Checked {Ui.Format.Ago(t)}." : "Everything in Fennelor is on this PC, ready to open.",
                G("Icon.Check"), B("Status.OkTint"), new SolidColorBrush(Color.FromRgb(0x1e, 0x8e, 0x3e))),
            SyncPhase.Syncing => (
                s.Activity is { } work ? $"{work}." : s.PendingUploads > 0 ? $"Syncing {s.PendingUploads} file{(s.PendingUploads == 1 ? "" : "s")}." : "Syncing.",
                s.Progress is { } p ? $"{p * 100:0}% uploaded." : "Bringing your files up to date.",
                G("Icon.Sync"), B("Status.InfoTint"), B("Status.Info")),
            SyncPhase.Paused => (
                "Syncing is paused.", "Changes stay on this PC until you resume.",
                G("Icon.Pause"), B("Surface.Sunken"), B("Text.Secondary")),
            SyncPhase.Offline => (
                "You're offline.", "Fennelor keeps trying. Files you already opened still work.",
                G("Icon.CloudOff"), B("Status.WarningTint"), B("Text.Secondary")),
            SyncPhase.SignedOut => (
                "You're signed out.", "Sign in to keep your files in sync.",
                G("Icon.User"), B("Surface.Sunken"), B("Text.Secondary")),
            _ => (
                "Starting.", "Connecting to Fennelor.",
                G("Icon.Sync"), B("Status.InfoTint"), B("Status.Info")),
        };
        // A last error replaces the detail only when idle or syncing with no progress and no
        // activity text to show. Trailing dots are trimmed, then one is added, so "Timed out..."
        // becomes "Timed out.".
        if (s.LastError is { } e && s.Phase is SyncPhase.Idle or SyncPhase.Syncing && s.Progress is null && s.Activity is null)
            Detail = e.TrimEnd('.') + ".";
    }

    /// <summary>
    /// Rows are replaced one by one on the same collection so bound lists see each change. The two
    /// emptiness flags are computed and have to be raised here.
    /// </summary>
    public void SetActivity(IEnumerable<ActivityRow> rows)
    {
        Activity.Clear();
        foreach (var r in rows) Activity.Add(r);
        Raise(nameof(HasActivity));
        Raise(nameof(NoActivity));
    }

    /// <summary>
    /// Totals are summed across all organisations, and one without usage counts as zero. With no
    /// quota there is no bar, just the total. For example, 30 GB used of 120 GB gives 25, and use
    /// over quota is capped at 100.
    /// </summary>
    public void ShowStorage(IReadOnlyList<OrgSummary> orgs, (long DownloadedBytes, long PinnedBytes, int Files) local)
    {
        var permanent = orgs.Sum(o => o.Usage?.PermanentBytes ?? 0);
        var quota = orgs.Sum(o => o.Usage?.PermanentQuotaBytes ?? 0);
        HasCloudUsage = quota > 0;
        CloudUsage = quota > 0 ? $"{Format.Bytes(permanent)} of {Format.Bytes(quota)}" : Format.Bytes(permanent);
        CloudPercent = quota > 0 ? Math.Min(100, permanent * 100.0 / quota) : 0;
        LocalUsage = local.DownloadedBytes > 0 ? $"{Format.Bytes(local.DownloadedBytes)} on this PC" : "Nothing downloaded yet";
    }
}
