/*
 * Builds a centred state message: a 48-pixel badge (a tinted disc under a stroked icon), a
 * sentence, and an action button that starts collapsed. Each dependency property's change callback
 * pushes the new value into one of those child elements, so the children are never rebuilt. Tone
 * chooses between error and accent brushes by resource reference, so the colours follow whatever
 * those resource keys hold. Clicks on the inner button are raised again as ActionClick, with the
 * control as sender. StatusMark only stores a MarkState value, which defaults to Pending.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// A centred empty or problem state: a tinted disc with an icon, one sentence
/// read out politely to assistive technology, and an optional action button.
/// </summary>
public sealed class StateMessage : StackPanel
{
    /// <summary>
    /// The callback copies the new geometry straight into the glyph path; with the default null the
    /// badge shows only its disc.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(StateMessage),
            new PropertyMetadata(null, (d, e) => ((StateMessage)d)._glyph.Data = (Geometry?)e.NewValue));

    /// <summary>
    /// The callback ignores the event args and lets ApplyTone read Tone again, so the brushes
    /// always match the current value.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(StateTone), typeof(StateMessage),
            new PropertyMetadata(StateTone.Neutral, (d, _) => ((StateMessage)d).ApplyTone()));

    /// <summary>
    /// A null Text is turned into an empty sentence instead of being passed on as null.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(StateMessage),
            new PropertyMetadata("", (d, e) => ((StateMessage)d).Sentence.Text = (string?)e.NewValue ?? ""));

    /// <summary>
    /// With the default null the callback never runs, which is why the button is created collapsed
    /// in the constructor.
    /// </summary>
    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(StateMessage),
            new PropertyMetadata(null, (d, _) => ((StateMessage)d).ApplyAction()));

    private readonly System.Windows.Shapes.Ellipse _disc;
    private readonly System.Windows.Shapes.Path _glyph;

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public StateTone Tone
    {
        get => (StateTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? ActionText
    {
        get => (string?)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public event RoutedEventHandler? ActionClick;

    internal TextBlock Sentence { get; }

    internal Button Action { get; }

    public StateMessage()
    {
        // The glyph is laid out as 16 by 16 with no stretch, then scaled 1.5 about its centre, so
        // it draws at about 24 pixels while staying centred on the 48-pixel disc.
        _disc = new System.Windows.Shapes.Ellipse { Width = 48, Height = 48 };
        _glyph = new System.Windows.Shapes.Path
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.None,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1.5, 1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Sentence = new TextBlock { Margin = new Thickness(0, 14, 0, 0) };
        // Starts collapsed so that a message with no ActionText shows no button before ApplyAction
        // has ever run.
        Action = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        MaxWidth = 440;

        var badge = new Grid { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Center };
        badge.Children.Add(_disc);
        badge.Children.Add(_glyph);
        Children.Add(badge);

        // A resource reference, not a fixed style, so the sentence picks up the style whenever the
        // "EmptyStateText" resource resolves or changes.
        Sentence.SetResourceReference(StyleProperty, "EmptyStateText");
        Children.Add(Sentence);

        Action.SetResourceReference(StyleProperty, "SecondaryButton");
        // Raised with this as sender rather than the inner button, so handlers see the
        // StateMessage.
        Action.Click += (s, e) => ActionClick?.Invoke(this, e);
        Children.Add(Action);

        // A polite live setting lets screen readers announce a changed sentence without
        // interrupting the user.
        AutomationProperties.SetLiveSetting(Sentence, AutomationLiveSetting.Polite);
        // Property callbacks do not run for the default Neutral tone, so the accent brushes are
        // applied once here.
        ApplyTone();
    }

    private void ApplyTone()
    {
        // Any tone other than Problem gets the accent brushes.
        var problem = Tone == StateTone.Problem;
        _disc.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, problem ? "ErrorLightBrush" : "AccentLightBrush");
        _glyph.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, problem ? "ErrorBrush" : "AccentBrush");
    }

    private void ApplyAction()
    {
        Action.Content = ActionText;
        // Both null and empty action text hide the button; any other text shows it, with that text
        // as its content.
        Action.Visibility = string.IsNullOrEmpty(ActionText) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>
/// Only a State value defaulting to Pending; no change callback is registered, so nothing in this
/// class reacts when it changes.
/// </summary>
public class StatusMark : Control
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(MarkState), typeof(StatusMark),
            new PropertyMetadata(MarkState.Pending));

    public MarkState State
    {
        get => (MarkState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public StatusMark()
    {
    }
}
