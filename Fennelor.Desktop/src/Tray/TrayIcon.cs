/*
 * The notification-area icon: a Windows Forms NotifyIcon with the app's icon, a tooltip that says
 * what syncing is doing, balloon notifications and a small context menu.
 */
using System.Drawing;
using System.Windows.Forms;
using Fennelor.Sync.Engine;

namespace Fennelor.Desktop.Tray;

public enum TrayState { Loading, Syncing, Idle, Paused, Offline, SignedOut, Attention }

public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _pause;
    private readonly Icon _appIcon = File.Exists(AppPaths.Icon) ? new Icon(AppPaths.Icon) : SystemIcons.Application;

    /// <summary>Left click on the icon; the right click opens the menu.</summary>
    public event EventHandler? Clicked;
    public event EventHandler? OpenFolder;
    public event EventHandler? OpenSettings;
    public event EventHandler? TogglePause;
    public event EventHandler? Quit;

    public TrayIcon()
    {
        _menu.Items.Add("Open folder", null, (_, _) => OpenFolder?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Settings", null, (_, _) => OpenSettings?.Invoke(this, EventArgs.Empty));
        _pause = new ToolStripMenuItem("Pause syncing", null, (_, _) => TogglePause?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(_pause);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Quit Fennelor", null, (_, _) => Quit?.Invoke(this, EventArgs.Empty));

        _icon.ContextMenuStrip = _menu;
        _icon.Icon = _appIcon;
        _icon.Text = "Fennelor";
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Clicked?.Invoke(this, EventArgs.Empty); };
        _icon.Visible = true;
    }

    /// <summary>Attention swaps in the warning icon; the tooltip is cut to the 127 characters Windows allows.</summary>
    public void Show(TrayState state, string tip, bool paused = false)
    {
        _icon.Icon = state == TrayState.Attention ? SystemIcons.Warning : _appIcon;
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
        _pause.Text = paused ? "Resume syncing" : "Pause syncing";
    }

    public void Notify(string title, string text, bool error = false)
        => _icon.ShowBalloonTip(5000, title, text, error ? ToolTipIcon.Error : ToolTipIcon.Info);

    public static TrayState From(SyncStatus s) => s.Phase switch
    {
        SyncPhase.Loading => TrayState.Loading,
        SyncPhase.Syncing => TrayState.Syncing,
        SyncPhase.Idle => TrayState.Idle,
        SyncPhase.Paused => TrayState.Paused,
        SyncPhase.Offline => TrayState.Offline,
        SyncPhase.SignedOut => TrayState.SignedOut,
        _ => TrayState.Attention,
    };

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
