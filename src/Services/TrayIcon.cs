using System.Drawing;
using System.Windows.Forms;

namespace RelayDesktopStreamer.Services;

/// <summary>
/// The icon beside the clock: double-click or Open brings the window back, and its menu starts
/// or stops streaming and exits.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>NotifyIcon refuses text longer than this.</summary>
    private const int MaxTextLength = 127;

    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _startStop;

    public event Action? OpenRequested;
    public event Action? StartStopRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        _startStop = new ToolStripMenuItem("Start streaming", null, (_, _) => StartStopRequested?.Invoke());

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Open", null, (_, _) => OpenRequested?.Invoke()) { Font = new Font(menu.Font, FontStyle.Bold) });
        menu.Items.Add(_startStop);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitRequested?.Invoke()));

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Relay Desktop Streamer",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    /// <summary>Shows the stream's state: the menu item says Start or Stop, and is disabled only while
    /// busy stopping, so a stream that is still starting can be stopped.</summary>
    public void Update(bool running, bool busy, string text)
    {
        _startStop.Text = running ? "Stop streaming" : "Start streaming";
        _startStop.Enabled = running || !busy;
        _icon.Text = text.Length > MaxTextLength ? text[..(MaxTextLength - 1)] + "…" : text;
    }

    /// <summary>A balloon note beside the icon.</summary>
    public void ShowNote(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
