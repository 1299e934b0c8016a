/*
 * Draws text as one geometry from OverlayTextLayout, outlined and optionally shadowed, for the
 * overlay. MeasureOverride builds the layout for the current properties and keeps it in _layout,
 * and OnRender draws from that cached layout without rebuilding it, so a render reflects the last
 * measure. Measure adds the full stroke width to both axes, and render shifts the drawing by half
 * the stroke, so the outline's outer half stays inside the element. The static MeasureText gives
 * the same size without an element, for reserving room ahead of layout.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// Text drawn as one geometry (<see cref="OverlayTextLayout"/>): a drop shadow, then one stroke
/// pen over all lines, then the fill, so the overlay stays readable on any backdrop.
/// </summary>
public class OutlinedTextBlock : FrameworkElement
{
    /// <summary>
    /// Properties that change the glyphs or the wrapping need AffectsMeasure, not only
    /// AffectsRender: the geometry is rebuilt only in MeasureOverride, so a render-only flag would
    /// redraw the old layout.
    /// </summary>
    private const FrameworkPropertyMetadataOptions Layout =
        FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(string.Empty, Layout));

    /// <summary>
    /// The font properties reuse TextElement's with Inherits, so a font set on a parent element
    /// reaches this one as it reaches a TextBlock.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, Layout | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, Layout | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(FontWeights.Normal, Layout | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FontStyleProperty = TextElement.FontStyleProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(FontStyles.Normal, Layout | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Only a repaint: a brush change leaves the geometry and the size as they are.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// The stroke width is still reserved in measure and offset in render when this brush is null;
    /// only the outline itself is skipped.
    /// </summary>
    public static readonly DependencyProperty StrokeBrushProperty = DependencyProperty.Register(
        nameof(StrokeBrush), typeof(Brush), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The pen width; half of it lies outside the glyphs, so it also widens the measured size.</summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(1d, Layout));

    public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register(
        nameof(TextAlignment), typeof(TextAlignment), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(TextAlignment.Left, Layout));

    public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register(
        nameof(TextWrapping), typeof(TextWrapping), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(TextWrapping.NoWrap, Layout));

    /// <summary>The wrap column; NaN or infinity leaves only the space the parent offers.</summary>
    public static readonly DependencyProperty MaxTextWidthProperty = DependencyProperty.Register(
        nameof(MaxTextWidth), typeof(double), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(double.NaN, Layout));

    /// <summary>
    /// Passed straight to OverlayTextLayout.Build in MeasureOverride; MeasureText always passes
    /// false here.
    /// </summary>
    public static readonly DependencyProperty BalanceLinesProperty = DependencyProperty.Register(
        nameof(BalanceLines), typeof(bool), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(false, Layout));

    /// <summary>Extra tracking in em fractions.</summary>
    public static readonly DependencyProperty LetterSpacingProperty = DependencyProperty.Register(
        nameof(LetterSpacing), typeof(double), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(0d, Layout));

    /// <summary>Null draws no shadow.</summary>
    public static readonly DependencyProperty ShadowBrushProperty = DependencyProperty.Register(
        nameof(ShadowBrush), typeof(Brush), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>How far down and right the shadow falls, in DIPs.</summary>
    public static readonly DependencyProperty ShadowOffsetProperty = DependencyProperty.Register(
        nameof(ShadowOffset), typeof(double), typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public FontStyle FontStyle { get => (FontStyle)GetValue(FontStyleProperty); set => SetValue(FontStyleProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public Brush StrokeBrush { get => (Brush)GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }
    public TextWrapping TextWrapping { get => (TextWrapping)GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }
    public double MaxTextWidth { get => (double)GetValue(MaxTextWidthProperty); set => SetValue(MaxTextWidthProperty, value); }
    public bool BalanceLines { get => (bool)GetValue(BalanceLinesProperty); set => SetValue(BalanceLinesProperty, value); }
    public double LetterSpacing { get => (double)GetValue(LetterSpacingProperty); set => SetValue(LetterSpacingProperty, value); }
    public Brush? ShadowBrush { get => (Brush?)GetValue(ShadowBrushProperty); set => SetValue(ShadowBrushProperty, value); }
    public double ShadowOffset { get => (double)GetValue(ShadowOffsetProperty); set => SetValue(ShadowOffsetProperty, value); }

    /// <summary>
    /// Written only by MeasureOverride and read only by OnRender.
    /// </summary>
    private OverlayTextBlockLayout _layout = OverlayTextBlockLayout.Empty;

    /// <summary>
    /// The size text takes when drawn with these settings (no tracking, no balancing), stroke
    /// included - what a card must reserve for a line before any element exists.
    /// </summary>
    public static Size MeasureText(string text, double emSize, FontFamily fontFamily, FontWeight weight, FontStyle style,
        double maxWidth, double strokeThickness, double pixelsPerDip)
    {
        // Tracking is 0, balancing off and alignment left, so the size can differ from an element
        // that sets LetterSpacing or BalanceLines.
        var layout = OverlayTextLayout.Build(text, new Typeface(fontFamily, style, weight, FontStretches.Normal),
            emSize, maxWidth, 0, false, TextAlignment.Left, pixelsPerDip, CultureInfo.CurrentUICulture);
        // A negative thickness counts as none, as in MeasureOverride and OnRender. A 100 x 30
        // layout with stroke 2 gives 102 x 32.
        double stroke = Math.Max(0, strokeThickness);
        return new Size(layout.Width + stroke, layout.Height + stroke);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double stroke = Math.Max(0, StrokeThickness);
        // With NoWrap the column stays infinite, so Build breaks lines by width nowhere.
        double column = double.PositiveInfinity;
        // With MaxTextWidth NaN, room 400 and stroke 2, the column is 398. With no parent limit
        // either, it stays infinite.
        if (TextWrapping != TextWrapping.NoWrap)
        {
            // The stricter of the set column and the parent's room, less the stroke on both sides.
            column = Math.Min(double.IsNaN(MaxTextWidth) ? double.PositiveInfinity : MaxTextWidth, availableSize.Width) - stroke;
        }
        _layout = OverlayTextLayout.Build(Text, new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
            FontSize, column, LetterSpacing, BalanceLines, TextAlignment,
            VisualTreeHelper.GetDpi(this).PixelsPerDip, CultureInfo.CurrentUICulture);
        // The full stroke is added, half for each side, matching the half-stroke offset OnRender
        // applies.
        return new Size(_layout.Width + stroke, _layout.Height + stroke);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn while the cached layout has no geometry, for example for empty text.
        if (_layout.Geometry.IsEmpty()) return;
        double stroke = Math.Max(0, StrokeThickness);
        // Lines are aligned against the widest one; the block itself follows the alignment when
        // the element is wider than its text.
        double spare = Math.Max(0, RenderSize.Width - (_layout.Width + stroke));
        // Starting at half the stroke keeps the left outline inside the element. With width 200,
        // layout 150 and stroke 2, spare is 48, and Center gives x = 1 + 24 = 25.
        double x = stroke / 2 + TextAlignment switch
        {
            TextAlignment.Center => spare / 2,
            TextAlignment.Right => spare,
            _ => 0,
        };
        // One transform places shadow, outline and fill alike; the Pop after the fill undoes it.
        dc.PushTransform(new TranslateTransform(x, stroke / 2));
        // A zero offset draws no shadow even with a brush set, since the shadow would lie fully
        // under the text.
        if (ShadowBrush is { } shadow && ShadowOffset != 0)
        {
            dc.PushTransform(new TranslateTransform(ShadowOffset, ShadowOffset));
            // The shadow is also stroked at the outline's width with its own brush, so its
            // silhouette matches the outlined text's outer edge.
            dc.DrawGeometry(shadow, stroke > 0 ? new Pen(shadow, stroke) { LineJoin = PenLineJoin.Round } : null, _layout.Geometry);
            dc.Pop();
        }
        // The outline goes down before the fill, so the fill covers the pen's inner half and only
        // the outer half shows around the glyphs.
        if (stroke > 0 && StrokeBrush is { } outline)
            dc.DrawGeometry(null, new Pen(outline, stroke) { LineJoin = PenLineJoin.Round }, _layout.Geometry);
        dc.DrawGeometry(Foreground, null, _layout.Geometry);
        // Pairs with the PushTransform before the shadow; the shadow's own offset was popped
        // already.
        dc.Pop();
    }
}
