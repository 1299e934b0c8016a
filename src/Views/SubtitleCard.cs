using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GI_Subtitles.Services.Rendering;

namespace GI_Subtitles.Views;

/// <summary>
/// The overlay surface: one rounded card with a header pill for the speaker's name,
/// the dialogue line, and an answer block below it. The panel is drawn in OnRender so it
/// can be anchored inside the render area and darkened on bright backdrops.
/// </summary>
public class SubtitleCard : Border
{
    /// <summary>
    /// NaN means the panel follows the full render width; a number fixes the painted width, and the
    /// resize ease animates it.
    /// </summary>
    public static readonly DependencyProperty PanelWidthProperty =
        DependencyProperty.Register(nameof(PanelWidth), typeof(double), typeof(SubtitleCard),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PanelHeightProperty =
        DependencyProperty.Register(nameof(PanelHeight), typeof(double), typeof(SubtitleCard),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Mean luminance of the sampled backdrop region, 0..1. With AutoDarken on, a
    /// bright backdrop lifts the panel's alpha toward near-opaque (see DarkenedAlpha); NaN
    /// leaves the saved alpha unchanged. AffectsRender: a change redraws the panel fill.</summary>
    public static readonly DependencyProperty BackdropLuminanceProperty =
        DependencyProperty.Register(nameof(BackdropLuminance), typeof(double), typeof(SubtitleCard),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Default true: the panel is bottom-anchored and grows upward. False anchors
    /// it by its top.</summary>
    public bool GrowsUpward { get; set; } = true;

    /// <summary>Follow PanelWidth/PanelHeight changes with a short ease instead of a
    /// snap. Inert when motion is not allowed.</summary>
    public bool SmoothResize { get; set; } = true;

    // Taken from the style: true lifts the panel alpha as the backdrop brightens
    // (DarkenedAlpha); false renders the saved brush unchanged.
    public bool AutoDarken { get; private set; } = true;

    // The speaker's element hue. Absent → the monochrome presentation; present → the tint.
    private bool _hasSpeakerHue;
    /// <summary>
    /// Kept apart from _hasSpeakerHue so Transparent as a real hue is not confused with no hue.
    /// </summary>
    private Color _speakerHue = Colors.Transparent;

    private Size _lastSize;

    /// <summary>
    /// Target alpha for a saved panel alpha <paramref name="saved"/> under the measured
    /// backdrop: 0 lift below luminance 0.55, full lift to 232 at 0.85, smoothstep between.
    /// Only alpha moves, never the hue. At or above 232, or when the backdrop was never
    /// measured (NaN), the saved alpha is unchanged.
    /// </summary>
    public static byte DarkenedAlpha(byte saved, double luminance)
    {
        // An alpha of 232 or above is never lowered, and NaN luminance never changes it.
        if (saved >= 232 || double.IsNaN(luminance)) return saved;
        // Example: saved 176, luminance 0.70 gives t 0.5, smoothstep keeps 0.5, so alpha = 176 +
        // 56 * 0.5 = 204.
        double t = Math.Clamp((luminance - 0.55) / (0.85 - 0.55), 0, 1);
        t = t * t * (3 - 2 * t);                            // smoothstep
        return (byte)Math.Round(saved + (232 - saved) * t);
    }

    public SubtitleCard()
    {
        Cursor = Cursors.Hand;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        SnapsToDevicePixels = true;
        // Placeholder fill; ApplyStyle below replaces it with the style's opacity.
        Background = OverlayTokens.Brush(OverlayTokens.Panel, 176);

        HeaderText = new OutlinedTextBlock
        {
            Name = "HeaderText",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        HeaderPill = new Border
        {
            Name = "HeaderPill",
            Child = HeaderText,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            SnapsToDevicePixels = true,
        };

        SubtitleText = new OutlinedTextBlock
        {
            Name = "SubtitleText",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BalanceLines = true,
        };
        AnswerSeparator = new Border { Name = "AnswerSeparator", Height = 1, Visibility = Visibility.Collapsed, Background = OverlayTokens.Brush(OverlayTokens.Separator) };
        AnswerText = new OutlinedTextBlock
        {
            Name = "AnswerText",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            FontWeight = FontWeights.Normal,
            Visibility = Visibility.Collapsed,
            Foreground = OverlayTokens.Brush(OverlayTokens.Answer),
            StrokeBrush = OverlayTokens.Brush(Color.FromArgb(0x50, 0, 0, 0)),
        };

        var stack = new StackPanel();
        stack.Children.Add(HeaderPill);
        stack.Children.Add(SubtitleText);
        stack.Children.Add(AnswerSeparator);
        stack.Children.Add(AnswerText);
        Child = stack;

        // The pill follows two header properties, visibility and text; a change to either
        // re-evaluates it.
        DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(OutlinedTextBlock));
        DependencyPropertyDescriptor textDescriptor = DependencyPropertyDescriptor.FromProperty(OutlinedTextBlock.TextProperty, typeof(OutlinedTextBlock));
        descriptor.AddValueChanged(HeaderText, (_, _) => SyncHeaderPill());
        textDescriptor.AddValueChanged(HeaderText, (_, _) => SyncHeaderPill());

        // Runs last, so every child exists before styling, tinting and sizing touch them.
        ApplyStyle(OverlayStyle.Default);
    }

    // The pill shows only while the header text is visible and non-empty.
    private void SyncHeaderPill()
    {
        HeaderPill.Visibility = HeaderText.Visibility == Visibility.Visible && !string.IsNullOrEmpty(HeaderText.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>The speaker name plus, for choice lines, the response-option index.</summary>
    public OutlinedTextBlock HeaderText { get; }

    /// <summary>The header pill holding HeaderText. Its fill carries the speaker-hue tint.</summary>
    public Border HeaderPill { get; }

    /// <summary>The dialogue line.</summary>
    public OutlinedTextBlock SubtitleText { get; }

    // The divider between the dialogue and its answer block.
    public Border AnswerSeparator { get; }

    /// <summary>The answer block below the dialogue.</summary>
    public OutlinedTextBlock AnswerText { get; }

    public double PanelWidth
    {
        get => (double)GetValue(PanelWidthProperty);
        set => SetValue(PanelWidthProperty, value);
    }

    public double PanelHeight
    {
        get => (double)GetValue(PanelHeightProperty);
        set => SetValue(PanelHeightProperty, value);
    }

    public double BackdropLuminance
    {
        get => (double)GetValue(BackdropLuminanceProperty);
        set => SetValue(BackdropLuminanceProperty, value);
    }

    /// <summary>The style ApplyStyle last set. Also switches the mark on or off.</summary>
    public OverlayStyle Look { get; private set; } = OverlayStyle.Default;

    public void ApplyStyle(OverlayStyle style)
    {
        style ??= OverlayStyle.Default;
        Look = style;
        AutoDarken = style.AutoDarken;
        FontFamily fontFamily = OverlayFonts.Resolve(style.FontFamily);
        SolidColorBrush outlineBrush = OverlayTokens.Brush(OverlayTokens.Outline);
        SolidColorBrush shadowBrush = OverlayTokens.Brush(OverlayTokens.Shadow);

        SubtitleText.FontFamily = fontFamily;
        SubtitleText.FontWeight = style.Weight;
        SubtitleText.LetterSpacing = style.Tracking;
        SubtitleText.StrokeBrush = outlineBrush;
        SubtitleText.StrokeThickness = style.StrokeThickness;
        SubtitleText.ShadowBrush = shadowBrush;
        SubtitleText.ShadowOffset = style.ShadowOffset;
        SubtitleText.Foreground = OverlayTokens.Brush(OverlayTokens.Text);

        HeaderText.FontFamily = fontFamily;
        HeaderText.FontWeight = FontWeights.SemiBold;
        // Half the style's letter spacing plus a small base, so the name tracks tighter than the
        // dialogue.
        HeaderText.LetterSpacing = 0.01 + (style.LetterSpacing / 2);
        HeaderText.StrokeBrush = outlineBrush;
        HeaderText.StrokeThickness = Math.Round(style.StrokeThickness * 0.6, 2);
        HeaderText.ShadowBrush = null;

        AnswerText.FontFamily = fontFamily;
        AnswerText.StrokeThickness = Math.Max(0.6, style.StrokeThickness * 1.2);

        Padding = style.Padding;
        CornerRadius = new CornerRadius(style.CornerRadius);
        HeaderPill.Padding = new Thickness(8 * style.Scale, 1 * style.Scale, 8 * style.Scale, 2 * style.Scale);
        HeaderPill.Margin = new Thickness(0, 0, 0, 6 * style.Scale);
        AnswerSeparator.Margin = new Thickness(0, 8 * style.Scale, 0, 6 * style.Scale);
        // Clamped so out-of-range opacity values cannot wrap when cast to byte.
        Background = OverlayTokens.Brush(OverlayTokens.Panel, (byte)Math.Clamp(style.BackgroundOpacity, 0, 255));
        // The tint is reapplied after styling because the pill radius depends on the padding set
        // just above.
        ApplySpeakerTint();
        // Sizing comes last, after Look is set, since SetTextSize reads Look.FontFamily for the
        // face factor.
        SetTextSize(style.Size);
    }

    // The answer text sits this many units below the dialogue size.
    private const double AnswerFontSizeOffset = 3;

    /// <summary>
    /// Set the dialogue size and derive the header and answer sizes from it, all scaled by
    /// the current face's compensation factor.
    /// </summary>
    public void SetTextSize(double size)
    {
        // Example: size 24 with face 1 gives header max(11, 16) = 16 and answer max(12, 21) = 21.
        double face = OverlayFonts.FaceScale(Look.FontFamily);
        SubtitleText.FontSize = Math.Max(1, size * face);
        HeaderText.FontSize = Math.Max(11, Math.Round(size * 0.68)) * face;
        AnswerText.FontSize = Math.Max(12, size - AnswerFontSizeOffset) * face;
    }

    /// <summary>Speaker-element hue: the header pill's fill carries a low-alpha wash of the
    /// hue and the name a lightened hue. Null resets to the monochrome presentation.</summary>
    public void SetSpeakerHue(Color? hue)
    {
        _hasSpeakerHue = hue is not null;
        _speakerHue = hue ?? Colors.Transparent;
        ApplySpeakerTint();
    }

    private void ApplySpeakerTint()
    {
        if (_hasSpeakerHue)
        {
            // A low-alpha wash and border, and the name blended 45% toward white
            Color h = _speakerHue;
            // Alphas 61 and 102 are roughly 24% and 40% opacity.
            HeaderPill.Background = OverlayTokens.Brush(h, 61);
            HeaderPill.BorderBrush = OverlayTokens.Brush(h, 102);
            HeaderPill.BorderThickness = new Thickness(1);
            // Example: a channel of 100 becomes 100 + 155 * 0.45 = 169.75, truncated to 169.
            HeaderText.Foreground = OverlayTokens.Brush(Color.FromRgb(
                (byte)(h.R + ((255 - h.R) * 0.45)),
                (byte)(h.G + ((255 - h.G) * 0.45)),
                (byte)(h.B + ((255 - h.B) * 0.45))));
        }
        else
        {
            // Monochrome presentation: the name fill, no border
            HeaderPill.Background = OverlayTokens.Brush(OverlayTokens.NameFill);
            HeaderPill.BorderBrush = null;
            HeaderPill.BorderThickness = new Thickness(0);
            HeaderText.Foreground = OverlayTokens.Brush(OverlayTokens.NameText);
        }

        // Pill shape: radius = half the bar height (text line plus vertical padding).
        double plateEm = HeaderText.FontSize * 1.4;
        double barHeight = plateEm + HeaderPill.Padding.Top + HeaderPill.Padding.Bottom;
        HeaderPill.CornerRadius = new CornerRadius(Math.Max(4, barHeight / 2));
    }

    /// <summary>The brush the panel is painted with: the saved background, with its alpha
    /// lifted for the backdrop when AutoDarken is on.</summary>
    public Brush EffectivePanelBrush()
    {
        // Non-solid backgrounds, including null, are drawn as they are, with no darkening.
        if (Background is not SolidColorBrush saved) return Background;
        if (!AutoDarken) return saved;                                   // saved brush, unchanged
        byte lifted = DarkenedAlpha(saved.Color.A, BackdropLuminance);
        // The saved instance is reused when nothing lifts, so no new brush is made per render.
        return lifted == saved.Color.A
            ? saved
            : OverlayTokens.Brush(Color.FromArgb(lifted, saved.Color.R, saved.Color.G, saved.Color.B));
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = RenderSize.Width;
        double h = RenderSize.Height;
        // A zero-size card paints nothing, not even the border.
        if (w <= 0 || h <= 0) return;
        double panelW = double.IsNaN(PanelWidth) ? w : PanelWidth;
        double panelH = double.IsNaN(PanelHeight) ? h : PanelHeight;
        // The panel rect in card-local coordinates: horizontally centered; bottom-anchored
        // when GrowsUpward, top-anchored otherwise. With no panel set, the whole render area.
        var panel = new Rect((w - panelW) / 2d, GrowsUpward ? h - panelH : 0d,
                             Math.Max(0, panelW), Math.Max(0, panelH));
        // The unshrunk rect is kept for the mark test; the border inset below changes only the
        // painted rect.
        var dest = panel;
        // Only the top-left radius is used, capped at half the shorter side so the shape stays
        // valid.
        double radius = Math.Min(CornerRadius.TopLeft, Math.Min(panel.Width, panel.Height) / 2d);
        Pen? border = null;
        if (BorderBrush is not null && BorderThickness.Left > 0)
        {
            double bt = BorderThickness.Left;
            border = new Pen(BorderBrush, bt);
            // The pen is centred on the edge, so insetting by half the thickness keeps the stroke
            // inside the panel.
            panel.Inflate(-bt / 2d, -bt / 2d);
        }
        dc.DrawRoundedRectangle(EffectivePanelBrush(), border, panel, radius, radius);

        // The Kaption mark, anchored on the painted panel; drawn only when the style asks for it.
        if (Look.Mark) DrawMark(dc, dest);
    }

    private void DrawMark(DrawingContext dc, Rect drawn)
    {
        Drawing? mark = OverlayTokens.Mark;
        Rect m = KaptionMarkLayout.Box(new Rect(RenderSize), Look.Size, Padding, SubtitleText.FontSize);
        // The mark is skipped unless its whole box lies inside the panel, so it never spills past
        // the card.
        if (mark is null || m.IsEmpty || !drawn.Contains(m)) return;
        // Scale the artwork to the box width and draw it slightly translucent.
        double factor = m.Width / OverlayTokens.MarkUnits;
        // Two pushes, two pops: the pops undo the transform first, then the opacity.
        dc.PushOpacity(0.9);
        dc.PushTransform(new MatrixTransform(factor, 0, 0, factor, m.X, m.Y));
        dc.DrawDrawing(mark);
        dc.Pop();
        dc.Pop();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Size to = info.NewSize;
        // The previous size is recorded before any early return, so the next ease starts from the
        // real last size.
        Size from = _lastSize;
        _lastSize = to;
        // Animate from the displayed size; without motion, a first layout, or while hidden,
        // clear any running ease instead.
        if (!SmoothResize || !MotionAllowed || from.Width <= 0 || from.Height <= 0
            || !IsVisible || Opacity < 0.05)
        {
            // Removing the animations returns the properties to their base value, normally NaN, so
            // the panel snaps to the new size.
            BeginAnimation(PanelWidthProperty, null);
            BeginAnimation(PanelHeightProperty, null);
            return;
        }
        // If an ease is still running, it starts from the displayed value, so an interrupted
        // resize does not jump.
        double fromW = double.IsNaN(PanelWidth) ? from.Width : PanelWidth;
        double fromH = double.IsNaN(PanelHeight) ? from.Height : PanelHeight;
        Follow(PanelWidthProperty, fromW, to.Width);
        Follow(PanelHeightProperty, fromH, to.Height);
    }

    /// <summary>Ease a size property from its displayed value to the target over 140 ms;
    /// the animation stops at the end and the property's own value takes over.</summary>
    private void Follow(DependencyProperty property, double from, double to)
    {
        // Changes under half a unit just drop any animation, not start a new one.
        if (Math.Abs(from - to) < 0.5) { BeginAnimation(property, null); return; }
        // FillBehavior.Stop removes the animated value when it ends, so PanelWidth/Height go back
        // to NaN and track the render size.
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(140))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
        anim.Freeze();
        BeginAnimation(property, anim);
    }

    /// <summary>Motion is allowed when client-area animation is on and high contrast is off.</summary>
    public static bool MotionAllowed => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    /// <summary>Fade length: <paramref name="ms"/> milliseconds, or zero when motion is off.</summary>
    public static TimeSpan Fade(int ms) => MotionAllowed ? TimeSpan.FromMilliseconds(ms) : TimeSpan.Zero;

    /// <summary>
    /// Minimum card height for a style: padding, the header pill (one header line plus its
    /// scaled vertical padding and margin) and one dialogue line.
    /// </summary>
    public static double ReferenceHeight(OverlayStyle style, double pixelsPerDip = 1)
    {
        style ??= OverlayStyle.Default;
        FontFamily fontFamily = OverlayFonts.Resolve(style.FontFamily);
        double face = OverlayFonts.FaceScale(style.FontFamily);
        // "Ag" covers both ascender and descender, so the measured height spans one full line.
        Size dialogueSize = OutlinedTextBlock.MeasureText("Ag",
            style.Size * face, fontFamily, style.Weight, FontStyles.Normal,
            double.PositiveInfinity, style.StrokeThickness, pixelsPerDip);
        double headerSize = Math.Max(11, Math.Round(style.Size * 0.68)) * face;
        Size headerTextSize = OutlinedTextBlock.MeasureText("Ag",
            headerSize, fontFamily, FontWeights.SemiBold, FontStyles.Normal,
            double.PositiveInfinity, Math.Round(style.StrokeThickness * 0.6, 2), pixelsPerDip);
        Thickness padding = style.Padding;
        // 3 * Scale is the pill's padding (1 top + 2 bottom) and 6 * Scale its bottom margin,
        // matching ApplyStyle.
        double plate = headerTextSize.Height + 3 * style.Scale + 6 * style.Scale;
        // Rounded up, so the card is never shorter than one header plus one dialogue line.
        return Math.Ceiling(padding.Top + plate + dialogueSize.Height + padding.Bottom);
    }
}
