using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// A custom window header: a title, an optional subtitle, preset window chrome
/// (minimize / maximize-restore / close) wired to the host window, and a slot for
/// window-specific content.
/// </summary>
[TemplatePart(Name = "PART_Minimize", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Maximize", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Close", Type = typeof(ButtonBase))]
public class TitleBar : Control
{
    /// <summary>The window this bar belongs to; resolved from the visual tree when loaded.</summary>
    private Window _host;

    /// <summary>The name shown in the header.</summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("Kaption"));

    /// <summary>An optional second line under the title (version, file name, point count…).</summary>
    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(TitleBar), new PropertyMetadata(null));

    /// <summary>Whether the preset minimize button is part of this window.</summary>
    public static readonly DependencyProperty CanMinimizeProperty = DependencyProperty.Register(
        nameof(CanMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    /// <summary>Whether the preset maximize/restore button is part of this window.</summary>
    public static readonly DependencyProperty CanMaximizeProperty = DependencyProperty.Register(
        nameof(CanMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    /// <summary>Whether the preset close button is part of this window.</summary>
    public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(
        nameof(CanClose), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    /// <summary>Mirrors the host's maximized state; the template shows the matching maximize glyph.</summary>
    public static readonly DependencyProperty IsMaximizedProperty = DependencyProperty.Register(
        nameof(IsMaximized), typeof(bool), typeof(TitleBar), new PropertyMetadata(false));

    /// <summary>Window-specific controls shown in the header.</summary>
    public static readonly DependencyProperty ExtraContentProperty = DependencyProperty.Register(
        nameof(ExtraContent), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

    /// <summary>The window header title.</summary>
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>The optional second header line.</summary>
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

    /// <summary>Whether the preset minimize button is shown.</summary>
    public bool CanMinimize { get => (bool)GetValue(CanMinimizeProperty); set => SetValue(CanMinimizeProperty, value); }

    /// <summary>Whether the preset maximize/restore button is shown.</summary>
    public bool CanMaximize { get => (bool)GetValue(CanMaximizeProperty); set => SetValue(CanMaximizeProperty, value); }

    /// <summary>Whether the preset close button is shown.</summary>
    public bool CanClose { get => (bool)GetValue(CanCloseProperty); set => SetValue(CanCloseProperty, value); }

    /// <summary>True while the host window is maximized.</summary>
    public bool IsMaximized { get => (bool)GetValue(IsMaximizedProperty); private set => SetValue(IsMaximizedProperty, value); }

    /// <summary>Window-specific controls shown in the header.</summary>
    public object ExtraContent { get => GetValue(ExtraContentProperty); set => SetValue(ExtraContentProperty, value); }

    /// <summary>Creates the header and keeps its state in sync with the host window.</summary>
    public TitleBar()
    {
        // Loaded can fire again after the bar is re-parented, so the host is resolved on every
        // load rather than once in the constructor.
        Loaded += (_, _) => Attach(Window.GetWindow(this));
        // Detaching on unload drops the StateChanged subscription, so the old window does not keep
        // a removed bar alive.
        Unloaded += (_, _) => Attach(null);
    }

    /// <summary>Detaches from the previous host and follows the new one's maximized state.</summary>
    private void Attach(Window host)
    {
        // Unsubscribing first means repeated Loaded events never stack handlers on the same
        // window.
        if (_host != null)
            _host.StateChanged -= OnHostStateChanged;
        _host = host;
        if (_host == null) return;
        _host.StateChanged += OnHostStateChanged;
        // Sync right away, since the window may already be maximized before StateChanged ever
        // fires.
        IsMaximized = _host.WindowState == WindowState.Maximized;
    }

    /// <summary>Mirrors the host's maximized state for the restore glyph and the chrome command.</summary>
    private void OnHostStateChanged(object sender, System.EventArgs e)
        => IsMaximized = _host?.WindowState == WindowState.Maximized;

    /// <summary>Wires the preset chrome buttons of the template to the host window.</summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The handlers read _host at click time, so clicks before Loaded or after Unloaded do
        // nothing.
        Hook("PART_Minimize", () => { if (_host != null) SystemCommands.MinimizeWindow(_host); });
        Hook("PART_Maximize", () =>
        {
            if (_host == null) return;
            // One button toggles the state: it restores when maximized and maximizes otherwise.
            if (_host.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(_host);
            else SystemCommands.MaximizeWindow(_host);
        });
        Hook("PART_Close", () => _host?.Close());
    }

    /// <summary>
    /// Attaches a click handler to a template part and, when it has no automation name, gives it
    /// its tooltip text as one so it stays reachable by UI automation.
    /// </summary>
    private void Hook(string part, System.Action action)
    {
        // A part that is absent or is not a ButtonBase is skipped, so a template may leave out any
        // of the three buttons.
        if (GetTemplateChild(part) is ButtonBase button)
        {
            button.Click += (_, _) => action();
            // Only a plain string tooltip is copied, and a name the template already set is kept.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(button)) && button.ToolTip is string tip)
                AutomationProperties.SetName(button, tip);
        }
    }
}
