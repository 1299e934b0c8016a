/*
 * Draws subtitle previews. SubtitlePreview scales a captured scene to a 640-pixel-wide frame,
 * draws a band where the scene's subtitle area lies, and places a SubtitleCard at the panel
 * rectangle that LookGeometry computes from the current pads. Its property callbacks only update
 * state and call InvalidateArrange; all positioning happens in Place, which runs on every arrange
 * pass. The vertical and horizontal pads are held in two live fields, seeded from Look (vertical
 * falling back to DefaultPad), moved by dragging or the arrow keys, and reported through
 * PositionChanged; Look itself is not written, so a later Look change reseeds them.
 * SubtitleTrueSize shows the card unscaled over art and a fixed scrim, and supplies the Badge
 * helper that both previews use for their corner label.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GI_Subtitles.Services.Rendering;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// Shows a captured scene with the subtitle look placed on it: the frame keeps
/// the scene's aspect, the subtitle area is drawn where the scene says it is,
/// and the card sits at the panel the current pads resolve to. The panel can be
/// moved by dragging or with the arrow keys.
/// </summary>
public class SubtitlePreview : Border
{
    /// <summary>
    /// A Look change reruns ApplyLook, which restyles the card and reseeds the live pads from the
    /// style, replacing any drag or key offset not yet written back into Look.
    /// </summary>
    public static readonly DependencyProperty LookProperty =
        DependencyProperty.Register(nameof(Look), typeof(Services.Rendering.OverlayStyle), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata(OverlayStyle.Default, (d, _) => ((SubtitlePreview)d).ApplyLook()));

    /// <summary>
    /// The callback feeds the image element directly; no rearrange is needed because the image
    /// fills the frame.
    /// </summary>
    public static readonly DependencyProperty ArtProperty =
        DependencyProperty.Register(nameof(Art), typeof(ImageSource), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata(null, (d, e) => ((SubtitlePreview)d)._art.Source = (ImageSource?)e.NewValue));

    /// <summary>
    /// Speaker and Line are sample text only; either change reruns ApplySample.
    /// </summary>
    public static readonly DependencyProperty SpeakerProperty =
        DependencyProperty.Register(nameof(Speaker), typeof(string), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata("Paimon", (d, _) => ((SubtitlePreview)d).ApplySample()));

    public static readonly DependencyProperty LineProperty =
        DependencyProperty.Register(nameof(Line), typeof(string), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata("Ej, poczekaj!", (d, _) => ((SubtitlePreview)d).ApplySample()));

    /// <summary>
    /// The default scene is created once, when the property is registered, so every instance
    /// without its own Scene shares that same object.
    /// </summary>
    public static readonly DependencyProperty SceneProperty =
        DependencyProperty.Register(nameof(Scene), typeof(LookScene), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata(LookScene.Fallback("Genshin"), (d, _) => ((SubtitlePreview)d).ApplyScene()));

    /// <summary>The bottom margin of a preset with no adjustment of its own.</summary>
    public static readonly DependencyProperty DefaultPadProperty =
        DependencyProperty.Register(nameof(DefaultPad), typeof(int), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata(-140, (d, _) => ((SubtitlePreview)d).ApplyLook()));

    /// <summary>
    /// Zero or negative widths are replaced by 900 in ApplyLook.
    /// </summary>
    public static readonly DependencyProperty TextWidthProperty =
        DependencyProperty.Register(nameof(TextWidth), typeof(double), typeof(SubtitlePreview),
            new FrameworkPropertyMetadata(900.0, (d, _) => ((SubtitlePreview)d).ApplyLook()));

    /// <summary>
    /// The frame's width in device-independent pixels. The scene decides the
    /// height, so the picture keeps its shape and the area lands where the
    /// capture saw it.
    /// </summary>
    public const double FrameWidth = 640;

    private readonly SubtitleCard _card;
    private readonly Image _art;
    private readonly Canvas _stage;
    private readonly Border _area;
    private readonly TextBlock _label;

    /// <summary>
    /// Non-null only between a left press and its release or loss of capture; it holds the press
    /// point in control pixels.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// The pads at the moment of the press: the base that drag deltas are added to, and the values
    /// compared on release to decide whether to report.
    /// </summary>
    private int _dragPadV;
    private int _dragPadH;
    /// <summary>
    /// The pads that Place actually uses; set by ApplyLook, dragging and the arrow keys.
    /// </summary>
    private int _livePadV;
    private int _livePadH;

    public Services.Rendering.OverlayStyle Look
    {
        get => (Services.Rendering.OverlayStyle)GetValue(LookProperty);
        set => SetValue(LookProperty, value);
    }

    public ImageSource? Art
    {
        get => (ImageSource?)GetValue(ArtProperty);
        set => SetValue(ArtProperty, value);
    }

    public string Speaker
    {
        get => (string)GetValue(SpeakerProperty);
        set => SetValue(SpeakerProperty, value);
    }

    public string Line
    {
        get => (string)GetValue(LineProperty);
        set => SetValue(LineProperty, value);
    }

    public LookScene Scene
    {
        get => (LookScene)GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public int DefaultPad
    {
        get => (int)GetValue(DefaultPadProperty);
        set => SetValue(DefaultPadProperty, value);
    }

    public double TextWidth
    {
        get => (double)GetValue(TextWidthProperty);
        set => SetValue(TextWidthProperty, value);
    }

    /// <summary>
    /// Arguments are the vertical pad first, then the horizontal pad.
    /// </summary>
    public event Action<int, int>? PositionChanged;

    /// <summary>
    /// Layers, back to front: the art, the scrim, the stage holding the area and the card, and the label.
    /// Focusable, so the arrow keys reach it once clicked.
    /// </summary>
    public SubtitlePreview()
    {
        // Only the width is fixed; ApplyScene sets the height from the scene's aspect.
        Width = FrameWidth;
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        SetResourceReference(BorderBrushProperty, "HairlineBrush");
        Background = OverlayTokens.Brush(OverlayTokens.Get("Ink950", Color.FromRgb(0x0B, 0x0D, 0x17)));
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Focusable = true;
        Cursor = System.Windows.Input.Cursors.SizeAll;

        // UniformToFill covers the whole frame, cropping the art rather than leaving bars.
        _art = new Image { Stretch = Stretch.UniformToFill };
        // Two bars stand for the game's own lines inside its dialogue area; Tag is each one's share of the width.
        var bars = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Place turns each share into a width: for an area 400 pixels wide, the bars become 280
        // and 180 pixels, never less than 8.
        foreach (var share in new[] { 0.7, 0.45 })
            bars.Children.Add(new Border { Tag = share, Height = 4, Margin = new Thickness(0, 3, 0, 3), CornerRadius = new CornerRadius(2), Background = OverlayTokens.Brush(OverlayTokens.PreviewBandLine) });
        _area = new Border
        {
            Background = OverlayTokens.Brush(OverlayTokens.PreviewBand),
            BorderBrush = OverlayTokens.Brush(OverlayTokens.PreviewBandLine),
            BorderThickness = new Thickness(1),
            Child = bars,
        };
        // The card ignores hit testing, so presses over it reach the preview and start a drag.
        _card = new SubtitleCard { SmoothResize = false, IsHitTestVisible = false };
        _stage = new Canvas { Children = { _area, _card } };

        _label = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold };
        // Badge wraps the text in a pill border; ApplyScene later hides that border through
        // _label.Parent.
        var label = SubtitleTrueSize.Badge(_label);

        // The order of the grid's children is the drawing order, so the badge sits above the card
        // and the scrim above the art.
        Child = new Grid { Children = { _art, new Border { Background = Scrim() }, _stage, label } };
        AutomationProperties.SetAutomationId(this, "SubtitlePreview");
        // Property callbacks do not run for default values, so the scene, the look and the sample are
        // applied once here.
        ApplyScene();
        ApplyLook();
        ApplySample();
    }

    /// <summary>The rendered card, for measurement.</summary>
    public SubtitleCard Card => _card;

    /// <summary>Where the panel sits inside the frame, in the control's pixels.</summary>
    public Rect PanelInFrame { get; private set; }

    /// <summary>Control pixels per scene frame pixel.</summary>
    public double FrameScale { get; private set; }

    /// <summary>
    /// A top-to-bottom gradient of the ink colour, with alpha rising from 0x73 to 0xB3, so the
    /// lower part of the frame is darkest; it is frozen and shared by nothing else.
    /// </summary>
    private static Brush Scrim()
    {
        var c = OverlayTokens.Get("Ink950", Color.FromRgb(0x0B, 0x0D, 0x17));
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0x73, c.R, c.G, c.B), 0.0));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0x99, c.R, c.G, c.B), 0.7));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0xB3, c.R, c.G, c.B), 1.0));
        b.Freeze(); return b;
    }

    // --- placement --------------------------------------------------------

    private void ApplyScene()
    {
        var scene = Scene ?? LookScene.Fallback("Genshin");
        // Height over width, with 9/16 when the scene frame has no width. For a 1920 by 1080
        // frame: 0.5625 × 640 = 360 pixels.
        var aspect = scene.Frame.Width > 0 ? scene.Frame.Height / scene.Frame.Width : 9.0 / 16.0;

        // Clamped to 160–480 pixels; a tall 1080 by 1920 frame would need about 1138 and gets 480.
        // Place scales by width alone, so once the clamp applies the scene no longer exactly fills
        // the frame.
        Height = Math.Round(Math.Max(160, Math.Min(480, FrameWidth * aspect)));
        // The badge is collapsed when the scene has no label, so no empty pill shows.
        _label.Text = scene.Label ?? string.Empty;
        ((FrameworkElement)_label.Parent).Visibility = string.IsNullOrEmpty(scene.Label)
            ? Visibility.Collapsed : Visibility.Visible;

        InvalidateArrange();
    }

    private void ApplyLook()
    {
        var look = Look ?? OverlayStyle.Default;
        _card.ApplyStyle(look);
        // The header shares the subtitle's wrapping width, so both lines wrap at the same point.
        _card.SubtitleText.MaxTextWidth = TextWidth > 0 ? TextWidth : 900;
        _card.HeaderText.MaxTextWidth = _card.SubtitleText.MaxTextWidth;
        // A style with no vertical pad of its own uses DefaultPad, which is -140 unless set.
        _livePadV = look.PadVertical ?? DefaultPad;
        _livePadH = look.PadHorizontal;
        InvalidateArrange();
    }

    private void ApplySample()
    {
        _card.HeaderText.Text = Speaker ?? string.Empty;
        // An empty speaker hides the header line entirely instead of leaving a blank row.
        _card.HeaderText.Visibility = string.IsNullOrEmpty(Speaker) ? Visibility.Collapsed : Visibility.Visible;
        _card.SubtitleText.Text = Line ?? string.Empty;
        // Screen readers announce the sample line as the preview's name.
        AutomationProperties.SetName(this, Line ?? string.Empty);
        InvalidateArrange();
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The base pass arranges the layers first; Place then positions the canvas children for
        // this size, so every property change only needs InvalidateArrange.
        var size = base.ArrangeOverride(arrangeSize);
        Place(arrangeSize);
        return size;
    }

    /// <summary>
    /// The one placement: scale the scene's frame to the control, draw the
    /// area where the scene says it is, and put the card at the panel rect the
    /// current pads resolve to.
    /// </summary>
    private void Place(Size frame)
    {
        var scene = Scene ?? LookScene.Fallback("Genshin");
        // Nothing is placed before the control has a width, or when the scene frame has none,
        // which also keeps the division below from dividing by zero.
        if (frame.Width <= 0 || scene.Frame.Width <= 0) return;

        // Control pixels per scene pixel: a 640-wide control over a 1920-wide scene gives 1/3.
        var scale = frame.Width / scene.Frame.Width;
        FrameScale = scale;
        var look = Look ?? OverlayStyle.Default;

        var area = scene.Area;
        // Scene coordinates are taken relative to the frame's origin and then scaled: an area at X
        // 480 in a frame starting at 0 lands at 160.
        Canvas.SetLeft(_area, (area.X - scene.Frame.X) * scale);
        Canvas.SetTop(_area, (area.Y - scene.Frame.Y) * scale);
        _area.Width = Math.Max(0, area.Width * scale);
        _area.Height = Math.Max(0, area.Height * scale);
        if (_area.Child is StackPanel bars)
            foreach (Border bar in bars.Children)
                bar.Width = Math.Max(8, _area.Width * (double)bar.Tag);

        // Measured with unbounded space, so the card reports its natural size in scene pixels; the
        // scale below is a render transform, which does not change layout, so this size stays in
        // the units that PanelRect expects.
        _card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var cardSize = _card.DesiredSize;
        // The lift is the style's reference card height at scale 1, plus 10 pixels.
        var lift = SubtitleCard.ReferenceHeight(look, 1.0) + 10;
        var panel = LookGeometry.PanelRect(scene, _livePadV, _livePadH, cardSize, lift);
        _card.GrowsUpward = OverlayPlacement.GrowsUpward(area.Top, area.Height, _livePadV, lift);

        // The card is laid out at scene size and shrunk when drawn; with the default transform
        // origin at its top-left, the canvas offsets below still mark its top-left corner.
        _card.RenderTransform = new ScaleTransform(scale, scale);
        Canvas.SetLeft(_card, (panel.X - scene.Frame.X) * scale);
        Canvas.SetTop(_card, (panel.Y - scene.Frame.Y) * scale);
        // Stored in control pixels, for callers that measure against the preview.
        PanelInFrame = new Rect((panel.X - scene.Frame.X) * scale, (panel.Y - scene.Frame.Y) * scale,
            panel.Width * scale, panel.Height * scale);
    }

    // --- drag -------------------------------------------------------------

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Taking focus on a click is what lets the arrow keys reach OnKeyDown afterwards.
        Focus();
        _dragStart = e.GetPosition(this);
        _dragPadV = _livePadV;
        _dragPadH = _livePadH;
        // Capture keeps move events coming while the pointer is outside the preview, and marking
        // the event handled stops parents acting on the same press.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A move counts only while a press is recorded and the mouse is still captured.
        if (_dragStart is not { } start || !IsMouseCaptured) return;

        var pos = e.GetPosition(this);
        var scale = FrameScale > 0 ? FrameScale : 1;
        // The pointer's offset in control pixels is divided by the scale to get scene pixels: 20
        // pixels down at scale 1/3 adds 60 to the vertical pad, then the result is clamped to the
        // style's pad range.
        _livePadV = Clamp(_dragPadV + (int)Math.Round((pos.Y - start.Y) / scale), OverlayStyle.MinPad, OverlayStyle.MaxPad);
        _livePadH = Clamp(_dragPadH + (int)Math.Round((pos.X - start.X) / scale), OverlayStyle.MinPad, OverlayStyle.MaxPad);
        // During a drag only the layout is refreshed; PositionChanged waits for the release.
        InvalidateArrange();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (_dragStart is null) return;
        _dragStart = null;
        ReleaseMouseCapture();
        // A press and release with no net change reports nothing.
        if (_livePadV != _dragPadV || _livePadH != _dragPadH)
            PositionChanged?.Invoke(_livePadV, _livePadH);
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // A drag that loses capture ends without a report; the live pads stay where the drag left
        // them.
        _dragStart = null;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Shift moves 10 scene pixels per press, otherwise 2.
        var step = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? 10 : 2;
        var dv = e.Key switch { System.Windows.Input.Key.Up => -step, System.Windows.Input.Key.Down => step, _ => 0 };
        var dh = e.Key switch { System.Windows.Input.Key.Left => -step, System.Windows.Input.Key.Right => step, _ => 0 };
        // Keys other than the four arrows fall through unhandled.
        if (dv == 0 && dh == 0) return;

        _livePadV = Clamp(_livePadV + dv, OverlayStyle.MinPad, OverlayStyle.MaxPad);
        _livePadH = Clamp(_livePadH + dh, OverlayStyle.MinPad, OverlayStyle.MaxPad);
        InvalidateArrange();
        // Unlike a drag, every arrow press is reported at once.
        PositionChanged?.Invoke(_livePadV, _livePadH);
        e.Handled = true;
    }

    private static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
}

/// <summary>
/// Shows the subtitle card at true size over the subject art and a scrim, with
/// a small label in the top-left corner.
/// </summary>
public class SubtitleTrueSize : Border
{
    /// <summary>
    /// Look, Speaker, Line and TextWidth all rerun the same Apply, which rewrites every part of the
    /// card.
    /// </summary>
    public static readonly DependencyProperty LookProperty =
        DependencyProperty.Register(nameof(Look), typeof(Services.Rendering.OverlayStyle), typeof(SubtitleTrueSize),
            new FrameworkPropertyMetadata(OverlayStyle.Default, (d, _) => ((SubtitleTrueSize)d).Apply()));

    public static readonly DependencyProperty ArtProperty =
        DependencyProperty.Register(nameof(Art), typeof(ImageSource), typeof(SubtitleTrueSize),
            new FrameworkPropertyMetadata(null, (d, e) => ((SubtitleTrueSize)d)._art.ImageSource = (ImageSource?)e.NewValue));

    public static readonly DependencyProperty SpeakerProperty =
        DependencyProperty.Register(nameof(Speaker), typeof(string), typeof(SubtitleTrueSize),
            new FrameworkPropertyMetadata("Paimon", (d, _) => ((SubtitleTrueSize)d).Apply()));

    public static readonly DependencyProperty LineProperty =
        DependencyProperty.Register(nameof(Line), typeof(string), typeof(SubtitleTrueSize),
            new FrameworkPropertyMetadata("Ej, poczekaj!", (d, _) => ((SubtitleTrueSize)d).Apply()));

    /// <summary>
    /// The constructor sets the same "1:1" text, because the callback does not run for this
    /// default.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(SubtitleTrueSize),
            new FrameworkPropertyMetadata("1:1", (d, e) => ((SubtitleTrueSize)d)._label.Text = (string?)e.NewValue));

    public static readonly DependencyProperty TextWidthProperty =
        DependencyProperty.Register(nameof(TextWidth), typeof(double), typeof(SubtitleTrueSize),
            new FrameworkPropertyMetadata(900.0, (d, _) => ((SubtitleTrueSize)d).Apply()));

    private readonly ImageBrush _art;
    private readonly TextBlock _label;

    public Services.Rendering.OverlayStyle Look
    {
        get => (Services.Rendering.OverlayStyle)GetValue(LookProperty);
        set => SetValue(LookProperty, value);
    }

    public ImageSource? Art
    {
        get => (ImageSource?)GetValue(ArtProperty);
        set => SetValue(ArtProperty, value);
    }

    public string Speaker
    {
        get => (string)GetValue(SpeakerProperty);
        set => SetValue(SpeakerProperty, value);
    }

    public string Line
    {
        get => (string)GetValue(LineProperty);
        set => SetValue(LineProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public double TextWidth
    {
        get => (double)GetValue(TextWidthProperty);
        set => SetValue(TextWidthProperty, value);
    }

    public SubtitleCard Card { get; }

    public SubtitleTrueSize()
    {
        // The brush is aligned to the bottom, so when the art is cropped its lower part, where
        // subtitles appear, stays visible.
        _art = new ImageBrush { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Bottom };
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        SetResourceReference(BorderBrushProperty, "HairlineBrush");
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        MinHeight = 120;

        var stack = new Grid();
        stack.Children.Add(new Border { Background = _art, CornerRadius = new CornerRadius(9) });
        var ink = OverlayTokens.Get("Ink950", Color.FromRgb(0x0B, 0x0D, 0x17));
        // A flat scrim of the ink colour at alpha 0x8C darkens the art evenly.
        stack.Children.Add(new Border { Background = OverlayTokens.Brush(Color.FromArgb(0x8C, ink.R, ink.G, ink.B)), CornerRadius = new CornerRadius(9) });

        Card = new SubtitleCard
        {
            SmoothResize = false,
            BackdropLuminance = 0.15,
            IsHitTestVisible = false,
            Margin = new Thickness(16, 34, 16, 18),
        };
        stack.Children.Add(Card);

        _label = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Text = "1:1" };
        stack.Children.Add(Badge(_label));

        Child = stack;
        AutomationProperties.SetAutomationId(this, "SubtitleTrueSize");
        // Callbacks do not run for default values, so the card is styled and filled once here.
        Apply();
    }

    /// <summary>The small label in a preview's corner, on a translucent ink pill.</summary>
    internal static Border Badge(TextBlock text)
    {
        // The text colour comes from the "BandDetailBrush" resource. The pill ignores hit testing,
        // so in SubtitlePreview a press over the label still starts a drag.
        text.SetResourceReference(TextBlock.ForegroundProperty, "BandDetailBrush");
        var ink = OverlayTokens.Get("Ink950", Color.FromRgb(0x0B, 0x0D, 0x17));
        return new Border
        {
            Margin = new Thickness(8),
            Padding = new Thickness(8, 2, 8, 3),
            CornerRadius = new CornerRadius(9),
            Background = OverlayTokens.Brush(Color.FromArgb(0xB3, ink.R, ink.G, ink.B)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = text,
        };
    }

    private void Apply()
    {
        Card.ApplyStyle(Look ?? OverlayStyle.Default);
        // As in SubtitlePreview, a width of zero or less falls back to 900, and the header wraps
        // at the same width.
        Card.SubtitleText.MaxTextWidth = TextWidth > 0 ? TextWidth : 900;
        Card.HeaderText.MaxTextWidth = Card.SubtitleText.MaxTextWidth;
        Card.HeaderText.Text = Speaker ?? string.Empty;
        Card.HeaderText.Visibility = string.IsNullOrEmpty(Speaker) ? Visibility.Collapsed : Visibility.Visible;
        Card.SubtitleText.Text = Line ?? string.Empty;
        // The name joins label and line with a space, such as "1:1 Ej, poczekaj!" for the
        // defaults.
        AutomationProperties.SetName(this, (Label ?? string.Empty) + " " + (Line ?? string.Empty));
    }
}
