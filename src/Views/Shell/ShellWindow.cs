/*
 * Provides WPF helpers for the shell: an attached behavior that gives a window custom chrome,
 * keeps it within the monitor's work area, pads it while maximized and scales its content to the
 * system text size; rules that decide which spotlight rows to show and track how often they were
 * seen in Config; attached properties that keep a slider's display text current; and a panel that
 * puts a side element next to or below a main one. Window setup happens once the native handle
 * exists, in SourceInitialized, and then again on state and system-preference changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using GI_Subtitles.Core.Config;
using Microsoft.Win32;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;

namespace GI_Subtitles.Views.Shell;

public static class ShellWindow
{
    public const double CaptionHeight = 40d;

    /// <summary>
    /// Only a change to true does anything: it installs a WindowChrome whose caption height matches
    /// CaptionHeight and wires the state, initialization and preference handlers. Setting false
    /// afterwards leaves the chrome in place.
    /// </summary>
    public static readonly DependencyProperty UseChromeProperty =
        DependencyProperty.RegisterAttached(
            "UseChrome", typeof(bool), typeof(ShellWindow),
            new PropertyMetadata(false, OnUseChromeChanged));

    public static bool GetUseChrome(DependencyObject d) => (bool)d.GetValue(UseChromeProperty);

    public static void SetUseChrome(DependencyObject d, bool value) => d.SetValue(UseChromeProperty, value);

    private static void OnUseChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window win || !(bool)e.NewValue)
            return;
        // Aero caption buttons are off and the glass frame is one pixel at the bottom, so the
        // window draws its own caption buttons in the 40-unit caption strip while the resize
        // border stays 6 units wide.
        WindowChrome.SetWindowChrome(win, new WindowChrome
        {
            CaptionHeight = CaptionHeight,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
            NonClientFrameEdges = NonClientFrameEdges.None,
        });
        win.StateChanged += (s, _) => ApplyMaximizedInset((Window)s);
        // SourceInitialized is the first point where the window has a native handle, which
        // FitToWorkArea needs to find its monitor.
        win.SourceInitialized += (s, _) =>
        {
            var window = (Window)s;
            FitToWorkArea(window);
            // StateChanged bywa już po pierwszym Maximized — wymuszenie tu nakłada inset od razu.
            ApplyMaximizedInset(window);
            ApplyTextScale(window);
            // SystemEvents is static, so the handler is removed on Closed; otherwise the static
            // event would keep the closed window reachable.
            SystemEvents.UserPreferenceChanged += OnPrefs;
            window.Closed += (_, _) => SystemEvents.UserPreferenceChanged -= OnPrefs;

            void OnPrefs(object? o, UserPreferenceChangedEventArgs a)
            {
                // The event may arrive off the UI thread, so the rescale is posted to the window's
                // dispatcher. Other categories are ignored.
                if (a.Category is UserPreferenceCategory.General or UserPreferenceCategory.Window
                    or UserPreferenceCategory.Accessibility)
                    window.Dispatcher.BeginInvoke(new Action(() => ApplyTextScale(window)));
            }
        };
    }

    /// <summary>
    /// Screen.WorkingArea is in physical pixels, so it is divided by the DPI scale to get
    /// device-independent units. For example, 1920 px at 150% gives a limit of 1280. Minimums are
    /// always lowered to fit. Width and Height are lowered only when sizing is manual.
    /// </summary>
    private static void FitToWorkArea(Window w)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        if (handle == IntPtr.Zero)
            return;
        var wa = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(w);
        double maxW = wa.Width / dpi.DpiScaleX, maxH = wa.Height / dpi.DpiScaleY;
        if (w.MinWidth > maxW)
            w.MinWidth = maxW;
        if (w.MinHeight > maxH)
            w.MinHeight = maxH;
        if (w.SizeToContent != SizeToContent.Manual)
            return;
        // Przy NaN WPF liczy rozmiar sam (desired size) — clamp tylko istniejącego wymiaru.
        if (!double.IsNaN(w.Width) && w.Width > maxW)
            w.Width = maxW;
        if (!double.IsNaN(w.Height) && w.Height > maxH)
            w.Height = maxH;
    }

    /// <summary>
    /// When maximized, the border becomes the system resize border plus the padded border, so
    /// content stays visible where a chrome-drawn maximized window overhangs the screen edges. The
    /// window's own border is stored in RestBorder only the first time, and it is put back whenever
    /// the window leaves the maximized state.
    /// </summary>
    private static void ApplyMaximizedInset(Window w)
    {
        if (w.WindowState == WindowState.Maximized)
        {
            if (w.GetValue(RestBorderProperty) is not Thickness)
                w.SetValue(RestBorderProperty, w.BorderThickness);
            var dpi = VisualTreeHelper.GetDpi(w);
            double scale = dpi.DpiScaleX;
            // The metric is divided by the horizontal DPI scale to convert it to
            // device-independent units. A non-positive scale is treated as 1 so the division is
            // always defined.
            double inset = GetSystemMetrics(SM_CXPADDEDBORDER) / (scale <= 0 ? 1 : scale);
            var rw = SystemParameters.WindowResizeBorderThickness;
            w.BorderThickness = new Thickness(
                rw.Left + inset, rw.Top + inset, rw.Right + inset, rw.Bottom + inset);
        }
        else if (w.GetValue(RestBorderProperty) is Thickness rest)
            w.BorderThickness = rest;
    }

    /// <summary>SM_CXPADDEDBORDER (Vista+): niewidoczna ramka okien rozmiarowalnych.</summary>
    private const int SM_CXPADDEDBORDER = 0x5C;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Poprzedni BorderThickness przed narzuceniem insetu (null = nie narzucany).</summary>
    private static readonly DependencyProperty RestBorderProperty =
        DependencyProperty.RegisterAttached("RestBorder", typeof(Thickness?),
            typeof(ShellWindow));

    /// <summary>
    /// The registry value is a percentage, such as 150, which becomes 1.5. A missing key, a
    /// non-integer value or any exception yields 1.0, and the result always passes through Clamp.
    /// </summary>
    public static double ReadTextScaleFactor()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            double f = k?.GetValue("TextScaleFactor") is int pct ? pct / 100.0 : 1.0;
            return Clamp(f);
        }
        catch
        {
            return 1.0;
        }
    }

    /// <summary>
    /// Limits the factor to the range 1.0 to 2.25, and NaN becomes 1.0. For example, 3.0 becomes
    /// 2.25 and 0.8 becomes 1.0. As a result, text is never scaled down.
    /// </summary>
    public static double Clamp(double factor)
    {
        const double min = 1.0, max = 225.0 / 100.0;
        return double.IsNaN(factor) ? min : Math.Max(min, Math.Min(max, factor));
    }

    /// <summary>
    /// Holds the factor last applied to this window, starting at 1.0, so later changes can resize
    /// by the ratio between the new and the old factor.
    /// </summary>
    private static readonly DependencyProperty AppliedScaleProperty =
        DependencyProperty.RegisterAttached("AppliedScale", typeof(double), typeof(ShellWindow),
            new PropertyMetadata(1.0));

    /// <summary>
    /// The whole content element gets a LayoutTransform instead of each font being changed. Changes
    /// under 0.01 are skipped. Sizes are multiplied by the new factor divided by the old one. For
    /// example, going from 1.0 to 1.5 turns a MinWidth of 400 into 600, and going back uses 1/1.5,
    /// which gives 400 again, with each result capped at the primary work area.
    /// </summary>
    private static void ApplyTextScale(Window w)
    {
        if (w.Content is not FrameworkElement fe)
            return;
        double s = ReadTextScaleFactor();
        double old = (double)w.GetValue(AppliedScaleProperty);
        if (Math.Abs(s - old) < 0.01)
            return;
        w.SetValue(AppliedScaleProperty, s);
        fe.LayoutTransform = s > 1.0 ? new ScaleTransform(s, s) : System.Windows.Media.Transform.Identity;
        double ratio = s / old;
        var wa = SystemParameters.WorkArea;
        if (!double.IsNaN(w.MinWidth) && w.MinWidth > 0)
            w.MinWidth = Math.Min(wa.Width, w.MinWidth * ratio);
        if (!double.IsNaN(w.MinHeight) && w.MinHeight > 0)
            w.MinHeight = Math.Min(wa.Height, w.MinHeight * ratio);
        // Width and Height are rescaled only for a manually sized window in the normal state, so
        // maximized or content-sized windows keep their own sizing.
        if (w.SizeToContent == SizeToContent.Manual && w.WindowState == WindowState.Normal)
        {
            if (!double.IsNaN(w.Width))
                w.Width = Math.Min(wa.Width, w.Width * ratio);
            if (!double.IsNaN(w.Height))
                w.Height = Math.Min(wa.Height, w.Height * ratio);
        }
    }
}

/// <summary>
/// Combines live state with persisted seen-flags and show counts, so that Rows can decide without
/// touching Config.
/// </summary>
public sealed class SpotlightInputs
{
    public bool SetupCompleted { get; init; }
    public bool OnboardingRanThisLaunch { get; init; }
    public bool Intro25Visible { get; init; }
    public bool WuWaPolishListed { get; init; }
    public bool WuWaComing { get; init; }
    public string? WuWaGameVersion { get; init; }
    public bool WuWaSelected { get; init; }
    public bool SeenWuWa { get; init; }
    public bool SeenGuess { get; init; }
    public int ShowsWuWa { get; init; }
    public int ShowsGuess { get; init; }
    public bool EndfieldPolishListed { get; init; }
    public bool EndfieldComing { get; init; }
    public string? EndfieldGameVersion { get; init; }
    public bool EndfieldSelected { get; init; }
    public bool SeenEndfield { get; init; }
    public int ShowsEndfield { get; init; }
}

/// <summary>
/// The Endfield values are init properties instead of positional parameters, so None and other
/// positional constructions leave Endfield false and its version null.
/// </summary>
public sealed record SpotlightRows(
    bool WuWa, SpotlightWuWaAction WuWaAction, string? WuWaVersion, bool Guess)
{
    public static readonly SpotlightRows None = new(false, SpotlightWuWaAction.None, null, false);
    public bool Endfield { get; init; }
    public string? EndfieldVersion { get; init; }

    public bool Any => WuWa || Endfield || Guess;
}

public static class SpotlightRules
{
    public const string SeenWuWaKey = "Ui.Seen.WuWaPolish";
    public const string SeenGuessKey = "Ui.Seen.GuessGame";
    public const string ShowsWuWaKey = "Ui.Spotlight.Shows.WuWaPolish";
    public const string ShowsGuessKey = "Ui.Spotlight.Shows.GuessGame";
    public const string SeenEndfieldKey = "Ui.Seen.EndfieldPolish";
    public const string ShowsEndfieldKey = "Ui.Spotlight.Shows.EndfieldPolish";

    public const int MaxShows = 3;

    /// <summary>
    /// Rows are shown only after setup, outside a launch that ran onboarding, and while the intro
    /// is hidden. A pack row also needs a listed Polish pack that is not marked as coming, no seen
    /// flag, and fewer than three shows. For example, ShowsWuWa 2 still shows, and once CountShown
    /// raises it to 3 it stops. The WuWa row stays when that game is selected and switches its
    /// action to Play. The Endfield row is hidden when that game is selected. The guess row depends
    /// only on its flag and its count.
    /// </summary>
    public static SpotlightRows Rows(SpotlightInputs i)
    {
        if (i is null || !i.SetupCompleted || i.OnboardingRanThisLaunch || i.Intro25Visible)
            return SpotlightRows.None;
        bool wuwa = i.WuWaPolishListed && !i.WuWaComing && !i.SeenWuWa && i.ShowsWuWa < MaxShows;
        bool guess = !i.SeenGuess && i.ShowsGuess < MaxShows;
        var wuwaAction = wuwa
            ? (i.WuWaSelected ? SpotlightWuWaAction.Play : SpotlightWuWaAction.Choose)
            : SpotlightWuWaAction.None;
        bool endfield = i.EndfieldPolishListed && !i.EndfieldComing
            && !i.EndfieldSelected && !i.SeenEndfield && i.ShowsEndfield < MaxShows;
        return new SpotlightRows(wuwa, wuwaAction, wuwa ? i.WuWaGameVersion : null, guess)
        {
            Endfield = endfield,
            EndfieldVersion = endfield ? i.EndfieldGameVersion : null,
        };
    }

    /// <summary>
    /// Takes the first pack whose game matches wireId and whose language is "pl", both compared
    /// case-insensitively. A null or non-matching sequence returns false and a null version.
    /// </summary>
    public static bool HasPolishPack(IEnumerable<LatestPack>? packs, string wireId, out string? gameVersion)
    {
        var p = packs?.FirstOrDefault(p =>
            string.Equals(p.Game, wireId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Language, "pl", StringComparison.OrdinalIgnoreCase));
        gameVersion = p is null ? null : ShortVersion(p.GameVersion);
        return p is not null;
    }

    public static bool HasWuWaPolish(IEnumerable<LatestPack>? packs, out string? gameVersion)
        => HasPolishPack(packs, "wuwa", out gameVersion);

    public static bool HasEndfieldPolish(IEnumerable<LatestPack>? packs, out string? gameVersion)
        => HasPolishPack(packs, "endfield", out gameVersion);

    /// <summary>Zaokrąglenie numeru wersji gry z pakietu: trzeci człon „.0" odcinany (6.5.0 → 6.5, 1.3.0 → 1.3).</summary>
    public static string? ShortVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
            return null;
        var parts = v.Trim().Split('.');
        return parts.Length == 3 && parts[2] == "0" ? $"{parts[0]}.{parts[1]}" : v.Trim();
    }

    /// <summary>
    /// Live fields are copied as given. The seen flags and show counts are always read from Config,
    /// with defaults of false and 0, and any values in live for them are ignored.
    /// </summary>
    public static SpotlightInputs FromConfig(SpotlightInputs live) => new()
    {
        SetupCompleted = live.SetupCompleted,
        OnboardingRanThisLaunch = live.OnboardingRanThisLaunch,
        Intro25Visible = live.Intro25Visible,
        WuWaPolishListed = live.WuWaPolishListed,
        WuWaComing = live.WuWaComing,
        WuWaGameVersion = live.WuWaGameVersion,
        WuWaSelected = live.WuWaSelected,
        SeenWuWa = Config.Get(SeenWuWaKey, false),
        SeenGuess = Config.Get(SeenGuessKey, false),
        ShowsWuWa = Config.Get(ShowsWuWaKey, 0),
        ShowsGuess = Config.Get(ShowsGuessKey, 0),
        EndfieldPolishListed = live.EndfieldPolishListed,
        EndfieldComing = live.EndfieldComing,
        EndfieldGameVersion = live.EndfieldGameVersion,
        EndfieldSelected = live.EndfieldSelected,
        SeenEndfield = Config.Get(SeenEndfieldKey, false),
        ShowsEndfield = Config.Get(ShowsEndfieldKey, 0),
    };

    public static void MarkSeen(bool wuwa, bool guess, bool endfield = false)
    {
        if (wuwa) Config.Set(SeenWuWaKey, true);
        if (guess) Config.Set(SeenGuessKey, true);
        if (endfield) Config.Set(SeenEndfieldKey, true);
    }

    /// <summary>
    /// Each shown row increments its stored count with a separate read and write. Calling this once
    /// per display is what eventually reaches MaxShows.
    /// </summary>
    public static void CountShown(SpotlightRows rows)
    {
        if (rows.WuWa)
            Config.Set(ShowsWuWaKey, Config.Get(ShowsWuWaKey, 0) + 1);
        if (rows.Guess)
            Config.Set(ShowsGuessKey, Config.Get(ShowsGuessKey, 0) + 1);
        if (rows.Endfield)
            Config.Set(ShowsEndfieldKey, Config.Get(ShowsEndfieldKey, 0) + 1);
    }

    /// <summary>
    /// Returns a gap of 14 between the WuWa and Endfield rows when both appear, and 14 before the
    /// guess row when it follows at least one pack row. For example, (true, false, true) gives (0,
    /// 14).
    /// </summary>
    public static (double Keys, double Last) RowGaps(bool wuwa, bool endfield, bool guess)
    {
        return (wuwa && endfield ? 14 : 0, (wuwa || endfield) && guess ? 14 : 0);
    }
}

public static class SliderValue
{
    public static readonly DependencyProperty FormatProperty =
        DependencyProperty.RegisterAttached(
            "Format", typeof(string), typeof(SliderValue),
            new PropertyMetadata(null, OnFormatChanged));

    public static string? GetFormat(DependencyObject d) => (string?)d.GetValue(FormatProperty);

    public static void SetFormat(DependencyObject d, string? value) => d.SetValue(FormatProperty, value);

    private static readonly DependencyPropertyKey TextKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "Text", typeof(string), typeof(SliderValue), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TextProperty = TextKey.DependencyProperty;

    public static readonly DependencyProperty AutoTextProperty =
        DependencyProperty.RegisterAttached(
            "AutoText", typeof(string), typeof(SliderValue),
            new PropertyMetadata(null, (d, _) => Update(d as RangeBase)));

    public static string? GetAutoText(DependencyObject d) => (string?)d.GetValue(AutoTextProperty);

    public static void SetAutoText(DependencyObject d, string? value) => d.SetValue(AutoTextProperty, value);

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);

    /// <summary>
    /// The handler is removed before it is added, so setting Format repeatedly leaves a single
    /// ValueChanged subscription. The text is then recomputed at once.
    /// </summary>
    private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RangeBase r)
            return;
        r.ValueChanged -= OnValueChanged;
        r.ValueChanged += OnValueChanged;
        Update(r);
    }

    private static void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Update(sender as RangeBase);

    /// <summary>
    /// AutoText replaces the number when the value is at or below the minimum. Otherwise the value
    /// is formatted in the current culture with "{0:0}" by default, and every hyphen becomes a
    /// typographic minus. For example, -3.4 gives "−3".
    /// </summary>
    public static string Describe(double value, double minimum, string? format, string? autoText)
        => !string.IsNullOrEmpty(autoText) && value <= minimum
            ? autoText
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            string.IsNullOrEmpty(format) ? "{0:0}" : format, value)
                  .Replace('-', '−');

    private static void Update(RangeBase? range)
    {
        if (range is null)
            return;
        range.SetValue(TextKey, Describe(range.Value, range.Minimum, GetFormat(range), GetAutoText(range)));
    }
}

/// <summary>
/// Only the first two children take part in layout: the first is the main element and the second is
/// the side element. Any further children are neither measured nor arranged.
/// </summary>
public sealed class SideOrBelowPanel : Panel
{
    public static readonly DependencyProperty SideMinWidthProperty =
        DependencyProperty.Register(nameof(SideMinWidth), typeof(double), typeof(SideOrBelowPanel),
            new FrameworkPropertyMetadata(260.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(SideOrBelowPanel),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double SideMinWidth
    {
        get => (double)GetValue(SideMinWidthProperty);
        set => SetValue(SideMinWidthProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// Set during measure and read by arrange, so the arrangement always follows the last measure
    /// pass.
    /// </summary>
    public bool IsSideBySide { get; private set; }

    private UIElement? Main => InternalChildren.Count > 0 ? InternalChildren[0] : null;
    private UIElement? Side => InternalChildren.Count > 1 ? InternalChildren[1] : null;

    protected override Size MeasureOverride(Size available)
    {
        if (Main is null)
            return default;
        Main.Measure(new Size(available.Width, double.PositiveInfinity));
        var m = Main.DesiredSize;
        if (Side is null)
            return m;
        // The side element goes beside the main one when the leftover width reaches SideMinWidth.
        // For example, 700 available, 400 for the main element and a gap of 16 leave 284, which is
        // at least 260, so they sit side by side. With 600 available only 184 is left, so the side
        // element goes below.
        double sideW = available.Width - m.Width - Gap;
        // Nieskończona dostępna szerokość → boczny zawsze obok.
        IsSideBySide = double.IsInfinity(available.Width) || sideW >= SideMinWidth;
        if (IsSideBySide)
        {
            // With unbounded width there is no leftover to measure against, so the side element is
            // measured at SideMinWidth.
            double want = double.IsInfinity(available.Width) ? SideMinWidth : sideW;
            Side.Measure(new Size(want, double.PositiveInfinity));
            return new Size(m.Width + Gap + Math.Max(want, Side.DesiredSize.Width),
                            Math.Max(m.Height, Side.DesiredSize.Height));
        }
        Side.Measure(new Size(available.Width, double.PositiveInfinity));
        return new Size(Math.Max(m.Width, Side.DesiredSize.Width),
                        m.Height + Gap + Side.DesiredSize.Height);
    }

    /// <summary>
    /// The main element keeps its desired size at the top left. The side element gets either the
    /// remaining width to the right, never negative, or the full width below the main element and
    /// the gap.
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        if (Main is null)
            return final;
        var m = Main.DesiredSize;
        Main.Arrange(new Rect(0, 0, m.Width, m.Height));
        if (Side is null)
            return final;
        if (IsSideBySide)
            Side.Arrange(new Rect(m.Width + Gap, 0, Math.Max(0, final.Width - m.Width - Gap), Math.Max(m.Height, Side.DesiredSize.Height)));
        else
            Side.Arrange(new Rect(0, m.Height + Gap, final.Width, Side.DesiredSize.Height));
        return final;
    }
}
