/*
 * Attached behaviour that turns a ScrollViewer into a horizontally overflowing strip. Setting
 * IsEnabled to true subscribes static handlers to the viewer's scroll, size, wheel, mouse and
 * capture events. On each scroll or size change, Refresh recomputes the read-only CanScrollLeft
 * and CanScrollRight flags and applies a gradient opacity mask that fades whichever edges still
 * hide content. The wheel scrolls sideways, and a left-button drag scrolls once it passes a
 * threshold, with per-viewer drag state kept in a private attached property. ScrollIntoView and
 * Page are helpers for callers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GI_Subtitles.Views;

/// <summary>
/// Reusable horizontal overflow affordances for a ScrollViewer.
/// </summary>
public static class HorizontalOverflow
{
    /// <summary>
    /// Only ScrollViewer targets react to this; setting it on any other element has no effect.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(HorizontalOverflow),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Registered read-only, so only this class can write the flag; consumers read it through
    /// CanScrollLeftProperty or GetCanScrollLeft.
    /// </summary>
    private static readonly DependencyPropertyKey CanScrollLeftKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "CanScrollLeft",
            typeof(bool),
            typeof(HorizontalOverflow),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanScrollLeftProperty = CanScrollLeftKey.DependencyProperty;

    private static readonly DependencyPropertyKey CanScrollRightKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "CanScrollRight",
            typeof(bool),
            typeof(HorizontalOverflow),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanScrollRightProperty = CanScrollRightKey.DependencyProperty;

    /// <summary>Width of the corresponding mask fade in device-independent units.</summary>
    public const double FadeWidth = 16.0;

    public static bool GetIsEnabled(DependencyObject d) =>
        (bool)d.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) =>
        d.SetValue(IsEnabledProperty, value);

    public static bool GetCanScrollLeft(DependencyObject d) =>
        (bool)d.GetValue(CanScrollLeftProperty);

    public static bool GetCanScrollRight(DependencyObject d) =>
        (bool)d.GetValue(CanScrollRightProperty);

    /// <summary>
    /// Carries one DragState per viewer between the down, move and up handlers, so the static
    /// handlers share no drag state across viewers.
    /// </summary>
    private static readonly DependencyProperty DragProperty =
        DependencyProperty.RegisterAttached(
            "Drag",
            typeof(DragState),
            typeof(HorizontalOverflow),
            new PropertyMetadata((PropertyChangedCallback?)null));

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv)
            return;

        // Unsubscribing first means setting true twice never attaches the handlers twice; because
        // they are static methods, the removal matches the earlier subscription.
        sv.ScrollChanged -= OnScrollChanged;
        sv.SizeChanged -= OnSizeChanged;
        sv.PreviewMouseWheel -= OnWheel;
        sv.PreviewMouseLeftButtonDown -= OnDown;
        sv.PreviewMouseMove -= OnMove;
        sv.PreviewMouseLeftButtonUp -= OnUp;
        sv.LostMouseCapture -= OnLostCapture;
        if (!(bool)e.NewValue)
            return;

        sv.ScrollChanged += OnScrollChanged;
        sv.SizeChanged += OnSizeChanged;
        sv.PreviewMouseWheel += OnWheel;
        sv.PreviewMouseLeftButtonDown += OnDown;
        sv.PreviewMouseMove += OnMove;
        sv.PreviewMouseLeftButtonUp += OnUp;
        sv.LostMouseCapture += OnLostCapture;
        // Only the enable path sets this; disabling leaves PanningMode as it is.
        sv.PanningMode = PanningMode.HorizontalOnly;
    }

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e) =>
        Refresh((ScrollViewer)sender);

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) =>
        Refresh((ScrollViewer)sender);

    /// <summary>Recompute overflow state and mask for a host.</summary>
    public static void Refresh(ScrollViewer? sv)
    {
        if (sv == null)
            return;

        // The 0.5 tolerance absorbs fractional offsets, so an offset of 0.3 still counts as being
        // at the left edge.
        bool left = sv.HorizontalOffset > 0.5;
        bool right = sv.HorizontalOffset < sv.ScrollableWidth - 0.5;

        // Writing only on a real change avoids raising property-change notifications on every
        // scroll event.
        if (GetCanScrollLeft(sv) != left)
            sv.SetValue(CanScrollLeftKey, left);
        if (GetCanScrollRight(sv) != right)
            sv.SetValue(CanScrollRightKey, right);

        // Each refresh builds a new mask, or removes it entirely when nothing overflows.
        sv.OpacityMask = left || right
            ? EdgeFade(sv.ActualWidth, left, right)
            : null;
    }

    /// <summary>Horizontal fading edge masks for the available overflow.</summary>
    private static Brush? EdgeFade(double width, bool left, bool right)
    {
        // At 32 units wide or less, the two fades would meet or overlap, so no mask is used.
        if (width <= FadeWidth * 2)
            return null;

        // Gradient offsets are relative to width; at 200 wide, fade is 0.08, so the mask is opaque
        // from 0.08 to 0.92 and each overflowing edge fades over its outer 16 units.
        double fade = FadeWidth / width;
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
        };
        brush.GradientStops.Add(new GradientStop(left ? Colors.Transparent : Colors.Black, 0));
        brush.GradientStops.Add(new GradientStop(Colors.Black, fade));
        brush.GradientStops.Add(new GradientStop(Colors.Black, 1 - fade));
        brush.GradientStops.Add(new GradientStop(right ? Colors.Transparent : Colors.Black, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>Scroll an item into view with padding for the fading edges.</summary>
    public static void ScrollIntoView(ScrollViewer? sv, FrameworkElement? item)
    {
        if (sv == null
            || item == null
            || !sv.IsAncestorOf(item)
            || sv.ScrollableWidth <= 0)
        {
            return;
        }

        double left;
        try
        {
            // If the transform cannot be computed, this throws InvalidOperationException and the
            // method gives up without scrolling.
            left = item.TransformToAncestor(sv).Transform(new Point(0, 0)).X;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // A 24-unit pad keeps the item clear of the fade. With viewport 300 and an item at x 280
        // with width 40, deltaLeft is negative and deltaRight is 44, so the view scrolls right by
        // 44. The left side is checked first, so an item wider than the viewport is aligned by its
        // left edge.
        const double pad = FadeWidth * 1.5;
        double deltaLeft = pad - left;
        double deltaRight = left + item.ActualWidth + pad - sv.ViewportWidth;

        if (deltaLeft > 0)
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - deltaLeft);
        else if (deltaRight > 0)
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset + deltaRight);
    }

    /// <summary>Page one viewport width left or right.</summary>
    public static void Page(ScrollViewer? sv, int direction)
    {
        if (sv == null)
            return;

        // Each page is 70% of the viewport, with a minimum of 48; a 400-wide viewport steps by 280
        // in the sign of direction.
        sv.ScrollToHorizontalOffset(
            sv.HorizontalOffset + Math.Sign(direction) * Math.Max(48.0, sv.ViewportWidth * 0.7));
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        if (sv.ScrollableWidth <= 0)
            return;

        // A standard 120 notch moves 40 units, and wheeling down (negative Delta) scrolls right.
        // Marking the event handled stops it routing further.
        sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta / 3.0);
        e.Handled = true;
    }

    // Mouse drag for horizontal scroll; clicks still work until drag threshold.
    private sealed class DragState
    {
        /// <summary>
        /// Start and Offset are the pointer position and scroll offset at press; Moving becomes
        /// true once the threshold is crossed and the mouse is captured.
        /// </summary>
        public Point Start;
        public double Offset;
        public bool Moving;
    }

    private const double DragThreshold = 6.0;

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        if (sv.ScrollableWidth <= 0)
            return;

        // The press is only recorded and left unhandled, so children still receive it as a click.
        sv.SetValue(
            DragProperty,
            new DragState
            {
                Start = e.GetPosition(sv),
                Offset = sv.HorizontalOffset,
            });
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        if (sv.GetValue(DragProperty) is not DragState drag)
            return;

        // If the button was released without an up event reaching this viewer, the stale drag is
        // discarded.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            sv.ClearValue(DragProperty);
            return;
        }

        double delta = e.GetPosition(sv).X - drag.Start.X;
        // Movements under 6 units pass through untouched, so a slightly shaky click remains a
        // click.
        if (!drag.Moving)
        {
            if (Math.Abs(delta) < DragThreshold)
                return;

            drag.Moving = true;
            // Capturing keeps move and up events coming even when the pointer leaves the viewer.
            sv.CaptureMouse();
        }

        // Content follows the pointer: dragging right by 50 lowers the offset by 50.
        sv.ScrollToHorizontalOffset(drag.Offset - delta);
        e.Handled = true;
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        if (sv.GetValue(DragProperty) is not DragState drag)
            return;

        // State is cleared first; a plain click leaves the up event unhandled for children.
        sv.ClearValue(DragProperty);
        if (!drag.Moving)
            return;

        sv.ReleaseMouseCapture();
        e.Handled = true;
    }

    private static void OnLostCapture(object sender, MouseEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        // LostMouseCapture bubbles up from descendants; only the viewer's own capture loss ends a
        // drag.
        if (e.OriginalSource != sv)
            return;

        if (sv.GetValue(DragProperty) is DragState drag && drag.Moving)
            sv.ClearValue(DragProperty);
    }
}
