/*
 * Plays short entrance and toggle-knob animations that are skipped when the system asks for
 * reduced motion or high contrast, unless a test override says otherwise. Enter fades an element
 * in and slides it up; SlideFrom shifts an element sideways back to its layout position. Both move
 * a TranslateTransform obtained through Shift, which leaves foreign transforms alone. The
 * SlideKnob attached property hooks a CheckBox's Checked and Unchecked events so user toggles run
 * Toggled, which measures the knob's travel inside its track.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GI_Subtitles.Views.Shell;

public static class Motion
{
    /// <summary>
    /// One duration shared by every animation here.
    /// </summary>
    public const int DurationMs = 160;

    /// <summary>
    /// Null defers to the system settings; true or false forces the result.
    /// </summary>
    internal static bool? Override { get; set; }

    public static bool Allowed => Override
        ?? (SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast);

    /// <summary>
    /// A single frozen easing instance is shared by every animation created below.
    /// </summary>
    private static readonly IEasingFunction Ease = Frozen(new CubicEase
    {
        EasingMode = EasingMode.EaseOut
    });

    private static Duration Duration => new(TimeSpan.FromMilliseconds(DurationMs));

    /// Fades and rises an element in as it appears
    public static void Enter(UIElement element, double rise = 8, double fromOpacity = 0)
    {
        // When motion is off nothing starts, so the element simply shows in its final state.
        if (element is null || !Allowed) return;

        // Reads the dependency base value, not `Opacity` itself
        var to = element.GetAnimationBaseValue(UIElement.OpacityProperty) is double b ? b : 1;

        // FillBehavior.Stop releases the property at the end, so animating to the base value means
        // no jump when it lets go.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(fromOpacity, to, Duration)
            {
                EasingFunction = Ease,
                FillBehavior = FillBehavior.Stop
            });

        // A positive rise starts the element below its place, since Y grows downward, and moves it
        // up to 0.
        if (rise != 0 && Shift(element) is { } shift)
        {
            shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(rise, 0, Duration)
                {
                    EasingFunction = Ease,
                    FillBehavior = FillBehavior.Stop
                });
        }
    }

    /// Slides a toggle's knob across with `SlideKnob`
    public static readonly DependencyProperty SlideKnobProperty =
        DependencyProperty.RegisterAttached("SlideKnob", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnSlideKnobChanged));

    public static void SlideFrom(UIElement knob, double distance)
    {
        // Starts the knob at -distance from its layout position and eases it back to 0.
        if (knob is null || !Allowed || distance == 0 || Shift(knob) is not { } shift) return;

        shift.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-distance, 0, Duration)
            {
                EasingFunction = Ease,
                FillBehavior = FillBehavior.Stop
            });
    }

    /// The element's shift that's ours to own, if it can take one
    private static TranslateTransform? Shift(UIElement element)
    {
        // An existing unfrozen TranslateTransform is reused as is.
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } own) return own;
        // Any other transform, including a frozen translate, is left untouched and no movement
        // plays; opacity still animates in Enter.
        if (element.RenderTransform is not null && element.RenderTransform != Transform.Identity)
            return null;

        var shift = new TranslateTransform();
        // The default identity transform is replaced with a fresh translate.
        element.RenderTransform = shift;
        return shift;
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    public static bool GetSlideKnob(DependencyObject d) => (bool)d.GetValue(SlideKnobProperty);
    public static void SetSlideKnob(DependencyObject d, bool value) => d.SetValue(SlideKnobProperty, value);

    private static void OnSlideKnobChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CheckBox box) return;

        // Handlers are removed first so setting the property again never subscribes twice, and
        // setting false leaves them detached.
        box.Checked -= OnToggled;
        box.Unchecked -= OnToggled;
        if (e.NewValue is true)
        {
            box.Checked += OnToggled;
            box.Unchecked += OnToggled;
        }
    }

    private static void OnToggled(object sender, RoutedEventArgs e)
    {
        // Only the user's click animates
        if (sender is CheckBox { IsLoaded: true } box && (box.IsMouseOver || box.IsKeyboardFocusWithin))
            Toggled(box);
    }

    internal static void Toggled(CheckBox box)
    {
        // Does nothing unless the template has an element named "knob" inside a FrameworkElement
        // parent.
        if (box.Template?.FindName("knob", box) is not FrameworkElement knob) return;
        if (knob.Parent is not FrameworkElement track) return;

        // Travel is the track width less the knob width less twice the larger side margin: track
        // 40, knob 16 and margin 2 give 20.
        var travel = Math.Max(0, track.ActualWidth - knob.ActualWidth - 2 * Math.Max(knob.Margin.Left, knob.Margin.Right));
        // Lands on the position the binding drops to once the animation ends
        SlideFrom(knob, box.IsChecked == true ? travel : -travel);
    }
}
