using System.Windows.Forms;

namespace GI_Subtitles;

/// <summary>The icon by the clock, where the program lives: its menu opens the settings, starts or stops translating, or quits.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private Action? _balloonClicked;

    public TrayIcon(Action openSettings, Action toggleTranslation, Action quit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(L("shell_Tray_Open", "Open Kaption"), null, (_, _) => openSettings());
        menu.Items.Add(L("shell_Tray_Toggle", "Start or stop translating"), null, (_, _) => toggleTranslation());
        // Later features add their items above this line.
        menu.Items.Add(L("shell_Tray_Quit", "Quit"), null, (_, _) => quit());
        _icon = new NotifyIcon
        {
            Text = "Kaption",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => openSettings();
        _icon.BalloonTipClicked += (_, _) => _balloonClicked?.Invoke();
    }

    /// <summary>A notice as a balloon by the clock; clicking it opens what the notice is about.</summary>
    public void ShowBalloon(string title, string text, Action? clicked)
    {
        _balloonClicked = clicked;
        _icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
    }

    /// <summary>The application's resource string, or the English fallback.</summary>
    private static string L(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>Removes the icon at once, so none lingers by the clock after quitting.</summary>
    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
