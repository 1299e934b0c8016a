/*
 * Attaches navigation-rail behaviour to a TabControl: a per-tab icon, an inherited compact flag,
 * an inherited accent brush with a derived HasAccent flag, keyboard paging and a page entrance
 * animation. Setting CompactBelow is what wires the rail: it hooks key handling, load and
 * selection events and recomputes compactness from the window width. Changing selection plays
 * Motion.Enter on the selected content host; arrow, Home and End keys move between enabled,
 * visible tabs, while Enter and Right move focus into the page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GI_Subtitles.Themes;

namespace GI_Subtitles.Views.Shell;

public static class NavRail
{
    public const double ExpandedWidth = 220;
    public const double CompactWidth = 64;

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(Geometry), typeof(NavRail),
            new PropertyMetadata(null));

    public static Geometry? GetIcon(DependencyObject d) => (Geometry?)d.GetValue(IconProperty);
    public static void SetIcon(DependencyObject d, Geometry? value) => d.SetValue(IconProperty, value);

    /// <summary>
    /// Inherits, so tab items and their templates see the rail's compact state.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.RegisterAttached("IsCompact", typeof(bool), typeof(NavRail),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsCompact(DependencyObject d) => (bool)d.GetValue(IsCompactProperty);
    public static void SetIsCompact(DependencyObject d, bool value) => d.SetValue(IsCompactProperty, value);

    /// <summary>
    /// Inherits, so the change callback also runs on descendants that pick up the value.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.RegisterAttached("Accent", typeof(Brush), typeof(NavRail),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits, OnAccentChanged));

    public static Brush? GetAccent(DependencyObject d) => (Brush?)d.GetValue(AccentProperty);
    public static void SetAccent(DependencyObject d, Brush? value) => d.SetValue(AccentProperty, value);

    public static readonly DependencyProperty HasAccentProperty =
        DependencyProperty.RegisterAttached("HasAccent", typeof(bool), typeof(NavRail),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetHasAccent(DependencyObject d) => (bool)d.GetValue(HasAccentProperty);

    private static void OnAccentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a TabControl writes HasAccent, so the flag is set once and reaches descendants
        // through inheritance.
        if (d is TabControl) d.SetValue(HasAccentProperty, e.NewValue is not null);
    }
    public static string AccentKeyFor(string? game) => GameLook.RailIndicatorKey(game);

    /// <summary>
    /// A resource reference keeps the accent following the keyed resource when it changes; a null
    /// rail does nothing.
    /// </summary>
    public static void UseGameAccent(TabControl? rail, string? game)
        => rail?.SetResourceReference(AccentProperty, AccentKeyFor(game));

    /// <summary>
    /// NaN, the default, means the rail never goes compact.
    /// </summary>
    public static readonly DependencyProperty CompactBelowProperty =
        DependencyProperty.RegisterAttached("CompactBelow", typeof(double), typeof(NavRail),
            new PropertyMetadata(double.NaN, OnCompactBelowChanged));

    public static double GetCompactBelow(DependencyObject d) => (double)d.GetValue(CompactBelowProperty);
    public static void SetCompactBelow(DependencyObject d, double value) => d.SetValue(CompactBelowProperty, value);

    /// <summary>
    /// With a threshold of 900 a width of 800 is compact; a width of 0, not yet measured, is not.
    /// </summary>
    public static bool ShouldBeCompact(double windowWidth, double threshold)
        => !double.IsNaN(threshold) && windowWidth > 0 && windowWidth < threshold;

    private static void OnCompactBelowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TabControl tabs) return;

        // Removing before adding keeps a single subscription when CompactBelow is set more than
        // once.
        tabs.PreviewKeyDown -= OnRailKeyDown;
        tabs.PreviewKeyDown += OnRailKeyDown;
        tabs.Loaded -= OnRailLoaded;
        tabs.Loaded += OnRailLoaded;
        tabs.SelectionChanged -= OnPageChanged;
        tabs.SelectionChanged += OnPageChanged;
        Update(tabs);
    }

    private static void OnPageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Own selection only; each page's nested TabControl bubbles its changes
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        // Skips changes before the rail has loaded, so the initial selection does not animate.
        if (sender is TabControl { IsLoaded: true } tabs) PageEntered(tabs);
    }
    internal static void PageEntered(TabControl tabs)
    {
        if (tabs.Template?.FindName("PART_SelectedContentHost", tabs) is UIElement host)
            Motion.Enter(host);
    }

    private static void OnRailLoaded(object sender, RoutedEventArgs e)
    {
        var tabs = (TabControl)sender;
        // The window is looked up at load, when the rail sits in its tree.
        var window = Window.GetWindow(tabs);
        if (window is not null)
        {
            window.SizeChanged -= (s, a) => Update(tabs);
            window.SizeChanged += (s, a) => Update(tabs);
        }
        Update(tabs);
    }
    private static void Update(TabControl tabs)
    {
        var window = Window.GetWindow(tabs);
        // Outside a window, the rail's own width stands in.
        var width = window?.ActualWidth ?? tabs.ActualWidth;
        SetIsCompact(tabs, ShouldBeCompact(width, GetCompactBelow(tabs)));
    }

    private static void OnRailKeyDown(object sender, KeyEventArgs e)
    {
        var tabs = (TabControl)sender;

        // Only our own chrome; a page's nested TabControl arrows its own element
        if (e.OriginalSource is not TabItem item || !tabs.Items.Contains(item)) return;

        // Only enabled, visible tabs take part, so keys skip disabled or hidden pages.
        var pages = tabs.Items.OfType<TabItem>().Where(t => t.IsEnabled && t.Visibility == Visibility.Visible).ToList();
        var at = pages.IndexOf(item);
        // A focused tab that is disabled or hidden gets -1 and the key is left alone.
        if (at < 0 || pages.Count == 0) return;

        // Up and Down wrap: with 4 pages, Up from index 0 gives (0 - 1 + 4) % 4 = 3.
        TabItem? next = e.Key switch
        {
            Key.Down => pages[(at + 1) % pages.Count],
            Key.Up => pages[(at - 1 + pages.Count) % pages.Count],
            Key.Home => pages[0],
            Key.End => pages[^1],
            _ => null
        };

        if (next is not null)
        {
            // Selecting before focusing keeps keyboard focus on the newly shown tab.
            next.IsSelected = true;
            next.Focus();
            e.Handled = true;
            return;
        }

        // TabControl drops the old page's focus before SelectionChanged, so the new
        // page's tabstop is found only after the template lands in the tree
        if (e.Key is Key.Enter or Key.Right)
        {
            item.IsSelected = true;
            // Moves focus to the first tabstop inside the content host; if no host is found,
            // nothing moves.
            tabs.Dispatcher.BeginInvoke(() =>
                FindDescendant<ContentPresenter>(tabs, p => p.Name == "PART_SelectedContentHost")
                    ?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)),
                System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Depth-first, parent before children, returning the first match or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool> match)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t && match(t)) return t;
            if (FindDescendant(child, match) is { } deeper) return deeper;
        }
        return null;
    }
}
