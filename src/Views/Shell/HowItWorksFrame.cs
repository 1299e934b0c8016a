using System.Windows;
using System.Windows.Media;

namespace GI_Subtitles.Views.Shell;

/// <summary>The drawn visual of the starting-point chart. It shows a generic game frame with a dialogue bar,
/// a name accent and two text-like lines, and it tells the three-stage story. The fills come from the skin's
/// illustration tokens (IllustrationSkyTopColor / SkyBottomColor / HillColor / DialogueColor / NameColor /
/// TextColor). Each token is resolved with TryFindResource, with a neutral colour as the fallback.</summary>
public sealed class HowItWorksFrame : FrameworkElement
{
    public const double FrameWidth = 176;
    public const double FrameHeight = 104;

    /// <summary>1 = the whole game, 2 = the bar inside it, 3 = the translated line over the bar.</summary>
    public static readonly DependencyProperty StageProperty = DependencyProperty.Register(nameof(Stage), typeof(int), typeof(HowItWorksFrame),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender));
    public int Stage { get => (int)GetValue(StageProperty); set => SetValue(StageProperty, value); }

    public HowItWorksFrame()
    {
        Width = FrameWidth;
        Height = FrameHeight;
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;
        Focusable = false;
    }

    // The illustration tokens are Color values in the skin resources. They are read at render time, so the frame
    // restyles with the palette. A missing token falls back to the given colour.
    private Color Token(string key, Color fallback) =>
        TryFindResource(key) is Color c ? c : fallback;

    private static Brush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    protected override void OnRender(DrawingContext dc)
    {
        // Before layout the actual size is 0, so the design size is used.
        var w = ActualWidth > 0 ? ActualWidth : FrameWidth;
        var h = ActualHeight > 0 ? ActualHeight : FrameHeight;
        var rect = new Rect(0, 0, w, h);

        // Rounded clip so the scene, the hill and the bar are all cut to the frame's silhouette.
        var clip = new RectangleGeometry(rect, 8, 8); clip.Freeze();
        // Everything up to the matching Pop is clipped; the border is drawn after Pop so its
        // stroke is not cut off.
        dc.PushClip(clip);

        // The stock illustration: sky gradient, a soft hill and the dialogue bar.
        var sky = new LinearGradientBrush(
            Token("IllustrationSkyTopColor", Color.FromRgb(0x26, 0x30, 0x4A)),
            Token("IllustrationSkyBottomColor", Color.FromRgb(0x5C, 0x6F, 0x8F)), 90);
        sky.Freeze();
        dc.DrawRectangle(sky, null, rect);
        var hill = new StreamGeometry();
        using (var gc = hill.Open())
        {
            // The hill is a closed figure from the left edge at 62% height, over two curves to the
            // right edge at 56%, then down to the bottom corners.
            gc.BeginFigure(new Point(0, h * 0.62), isFilled: true, isClosed: true);
            gc.BezierTo(new Point(w * 0.18, h * 0.46), new Point(w * 0.32, h * 0.50), new Point(w * 0.46, h * 0.58), true, true);
            gc.BezierTo(new Point(w * 0.62, h * 0.44), new Point(w * 0.80, h * 0.48), new Point(w, h * 0.56), true, true);
            gc.LineTo(new Point(w, h), true, false);
            gc.LineTo(new Point(0, h), true, false);
        }
        hill.Freeze();
        dc.DrawGeometry(Solid(Token("IllustrationHillColor", Color.FromRgb(0x1C, 0x23, 0x33))), null, hill);
        // The bar sits 8 px above the bottom edge and is inset 10 px on each side. At 176x104 it
        // spans 10..166 by 70..96.
        var bar = new Rect(10, h - 34, w - 20, 26);
        dc.DrawRoundedRectangle(Solid(Token("IllustrationDialogueColor", Color.FromArgb(0xCC, 0x0F, 0x12, 0x20))), null, bar, 4, 4);

        // One name-colour accent bar and two body-text-colour lines inside the dialogue bar. They look like
        // text without being readable glyphs.
        var lineBrush = Solid(Token("IllustrationTextColor", Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)));
        // The inner lines sit at +6, +13 and +19 within the 26 px bar, each 3 px tall, so none of
        // them leaves the bar.
        dc.DrawRoundedRectangle(Solid(Token("IllustrationNameColor", Color.FromRgb(0xF2, 0xC4, 0x6D))), null, new Rect(bar.X + 8, bar.Y + 6, 26, 3), 1.5, 1.5);
        dc.DrawRoundedRectangle(lineBrush, null, new Rect(bar.X + 8, bar.Y + 13, bar.Width * 0.72, 3), 1.5, 1.5);
        dc.DrawRoundedRectangle(lineBrush, null, new Rect(bar.X + 8, bar.Y + 19, bar.Width * 0.46, 3), 1.5, 1.5);

        // Stage 2 outlines the dialogue bar. Stage 3 draws the line the translator would write, just above the bar.
        if (Stage == 2)
        {
            var marchingColor = Token("Indigo300", Color.FromRgb(0xA5, 0xB4, 0xFC));
            // A dash of 3 and a gap of 2 are in units of the pen width, so 1.5 px gives 4.5 px on
            // and 3 px off.
            var dash = new Pen(Solid(marchingColor), 1.5) { DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0) };
            dash.Freeze();
            // The outline is inflated by 4 px so it rings the bar instead of covering its edge.
            dc.DrawRoundedRectangle(null, dash, Rect.Inflate(bar, 4, 4), 6, 6);
            // The thin translucent column at 58% of the bar's width reuses the outline's colour at
            // alpha 0x66.
            dc.DrawRectangle(Solid(Color.FromArgb(0x66, marchingColor.R, marchingColor.G, marchingColor.B)), null,
                new Rect(bar.X + bar.Width * 0.58, bar.Y - 2, 2, bar.Height + 4));
        }
        else if (Stage == 3)
        {
            var oc = Token("OverlayPanelColor", Colors.Black);
            // The translated line is 22 px above the bar and 16 px tall, which leaves a 6 px gap.
            // It is centred because it spans 16%..84% of the width.
            var line = new Rect(w * 0.16, bar.Y - 22, w * 0.68, 16);
            dc.DrawRoundedRectangle(Solid(Color.FromArgb(0xC8, oc.R, oc.G, oc.B)), null, line, 5, 5);
            dc.DrawRoundedRectangle(Solid(Token("OverlayTextColor", Colors.White)), null, new Rect(line.X + 10, line.Y + 6.5, line.Width - 20, 3), 1.5, 1.5);
        }

        dc.Pop();

        // The frame's own edge, drawn with the card's border brush when the skin provides one.
        if (TryFindResource("CardBorderBrush") is Brush border)
        {
            var pen = new Pen(border, 1.0); pen.Freeze();
            // The border rect is inset by half a pixel so the 1 px stroke lands on whole pixels.
            dc.DrawRoundedRectangle(null, pen, new Rect(0.5, 0.5, w - 1, h - 1), 8, 8);
        }
    }
}
