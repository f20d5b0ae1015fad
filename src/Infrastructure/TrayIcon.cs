using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VpnKnapp.Services;

namespace VpnKnapp.Infrastructure;

/// <summary>
/// Ikonen i meddelandefältet: en fylld cirkel i statusens färg, med menyn för VPN:en.
/// Syns från att den skapas tills Dispose.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _on;
    private readonly ToolStripMenuItem _off;
    private Icon? _drawn;

    public event Action? ToggleRequested;
    public event Action<bool>? SetRequested;
    public event Action? RefreshRequested;
    public event Action? OpenRequested;
    public event Action? RouterRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        _on = new ToolStripMenuItem("Slå på VPN", null, (_, _) => SetRequested?.Invoke(true));
        _off = new ToolStripMenuItem("Slå av VPN", null, (_, _) => SetRequested?.Invoke(false));
        _menu.Items.Add(_on);
        _menu.Items.Add(_off);
        _menu.Items.Add("Uppdatera status", null, (_, _) => RefreshRequested?.Invoke());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Öppna VpnKnapp", null, (_, _) => OpenRequested?.Invoke());
        _menu.Items.Add("Öppna routern", null, (_, _) => RouterRequested?.Invoke());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Avsluta", null, (_, _) => ExitRequested?.Invoke());

        _icon = new NotifyIcon { ContextMenuStrip = _menu, Text = AppInfo.Name };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ToggleRequested?.Invoke(); };
        _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke();
        SetIcon(VpnState.Unknown);
        _icon.Visible = true;
    }

    public void SetStatus(VpnStatus status, bool busy)
    {
        // NotifyIcon.Text tar högst 127 tecken.
        var text = $"{AppInfo.Name}: {status.Text}";
        _icon.Text = text.Length > 127 ? text[..127] : text;
        SetIcon(status.State);
        _on.Enabled = !busy;
        _off.Enabled = !busy;
    }

    public void Notify(string title, string text, bool error)
        => _icon.ShowBalloonTip(5000, title, text, error ? ToolTipIcon.Error : ToolTipIcon.Info);

    private void SetIcon(VpnState state)
    {
        var old = _drawn;
        _drawn = Draw(state);
        _icon.Icon = _drawn;
        old?.Dispose();
    }

    /// <summary>Ritar en fylld cirkel i samma färg som fönstrets statuscirkel för läget.</summary>
    internal static Icon Draw(VpnState state)
    {
        var key = state switch
        {
            VpnState.On => "GoodBrush",
            VpnState.Connecting => "WarnBrush",
            VpnState.NotConfigured or VpnState.Error => "BadBrush",
            _ => "Surface2Brush",
        };
        var c = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.FindResource(key)).Color;

        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(Color.FromArgb(c.A, c.R, c.G, c.B)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 2, 2, 28, 28);
        }
        var handle = bmp.GetHicon();
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _drawn?.Dispose();
    }
}
