/*
 * Previews an overlay preset by showing a scaled-down subtitle card over a vertical two-stop
 * gradient. Three dependency properties (preset, sample text, font face) each call Apply when they
 * change, and Apply restyles the one card this control owns. The constructor builds the tile once
 * and then calls Apply itself, because change callbacks do not fire for default values and the
 * defaults would otherwise never reach the card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GI_Subtitles.Services.Rendering;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// A <see cref="SubtitleCard"/> composited over a sky→ground gradient, rendering one
/// overlay preset at reduced scale (64-px tile, 0.46 scale) so the swatch reads as the
/// preset as it will appear on screen.
/// </summary>
public class PresetSwatch : Border
{
    public const double SampleScale = 0.46;

    public static readonly DependencyProperty PresetProperty = DependencyProperty.Register(
        nameof(Preset), typeof(OverlayPreset), typeof(PresetSwatch), new FrameworkPropertyMetadata(
            OverlayPreset.Classic, (d, _) => ((PresetSwatch)d).Apply()));

    public static readonly DependencyProperty SampleProperty = DependencyProperty.Register(
        nameof(Sample), typeof(string), typeof(PresetSwatch), new FrameworkPropertyMetadata(
            "Ej, poczekaj!", (d, _) => ((PresetSwatch)d).Apply()));

    public static readonly DependencyProperty FaceProperty = DependencyProperty.Register(
        nameof(Face), typeof(string), typeof(PresetSwatch), new FrameworkPropertyMetadata(
            "Source Sans 3", (d, _) => ((PresetSwatch)d).Apply()));

    /// <summary>
    /// LayoutTransform, not RenderTransform, so the tile lays out the card at its scaled size and
    /// centring works. Hit testing is off so clicks land on the swatch itself.
    /// </summary>
    private readonly SubtitleCard _card = new()
    {
        SmoothResize = false, BackdropLuminance = 0, IsHitTestVisible = false,
        LayoutTransform = new ScaleTransform(SampleScale, SampleScale),
    };

    public OverlayPreset Preset { get => (OverlayPreset)GetValue(PresetProperty); set => SetValue(PresetProperty, value); }
    public string? Sample { get => (string?)GetValue(SampleProperty); set => SetValue(SampleProperty, value); }
    public string? Face { get => (string?)GetValue(FaceProperty); set => SetValue(FaceProperty, value); }

    public PresetSwatch()
    {
        Height = 64;
        CornerRadius = new CornerRadius(8);
        // A card wider than the tile is cut off at the tile's edges instead of spilling over its
        // neighbours.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(OverlayTokens.Get("OverlaySwatchSkyColor", Color.FromRgb(157, 183, 208)), 0),
                new GradientStop(OverlayTokens.Get("OverlaySwatchGroundColor", Color.FromRgb(228, 216, 194)), 0.85),
            },
        };
        // A frozen brush cannot be changed afterwards and needs no change tracking.
        gradient.Freeze();
        Background = gradient;
        _card.HorizontalAlignment = HorizontalAlignment.Center;
        _card.VerticalAlignment = VerticalAlignment.Center;
        _card.HeaderText.Visibility = Visibility.Collapsed;
        Child = _card;
        Apply();
    }

    private void Apply()
    {
        // The with-expression copies the preset's values and replaces only the font. A null Face
        // falls back to the same name as the property default.
        _card.ApplyStyle(OverlayStyle.PresetValues(Preset) with { FontFamily = Face ?? "Source Sans 3" });
        // A null sample shows an empty card rather than failing.
        _card.SubtitleText.Text = Sample ?? string.Empty;
    }
}
