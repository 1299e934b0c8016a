using System.Windows.Forms;

namespace GI_Subtitles;

/// <summary>The icon by the clock, where the program lives: its menu opens the settings, starts or stops translating, or quits.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private Action? _balloonClicked;
    private readonly EventHandler _nameItems;

    public TrayIcon(Action openSettings, Action toggleTranslation, Action quit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("", null, (_, _) => openSettings());
        menu.Items.Add("", null, (_, _) => toggleTranslation());
        // Later features add their items above this line.
        menu.Items.Add("", null, (_, _) => quit());
        NameItems(menu);
        _nameItems = (_, _) => NameItems(menu);
        GI_Subtitles.Views.Shell.UiLanguage.Changed += _nameItems;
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

    /// <summary>The items' names in the UI language; named again when it changes.</summary>
    private static void NameItems(ContextMenuStrip menu)
    {
        menu.Items[0].Text = L("shell_Tray_Open", "Open Kaption");
        menu.Items[1].Text = L("shell_Tray_Toggle", "Start or stop translating");
        menu.Items[menu.Items.Count - 1].Text = L("shell_Tray_Quit", "Quit");
    }

    /// <summary>The application's resource string, or the English fallback.</summary>
    private static string L(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>Removes the icon at once, so none lingers by the clock after quitting.</summary>
    public void Dispose()
    {
        GI_Subtitles.Views.Shell.UiLanguage.Changed -= _nameItems;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
