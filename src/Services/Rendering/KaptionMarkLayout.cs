using System;
using System.Windows;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// Where the Kaption mark sits on the overlay card: a square in the left padding column,
/// centred on the text block. The style widens both side paddings to <see cref="Column"/> so the
/// text stays centred while the mark is shown.
/// </summary>
public static class KaptionMarkLayout
{
    /// <summary>The mark's side, in em of the dialogue line.</summary>
    private const double MarkEm = 0.9;

    /// <summary>The air on each side of the mark, in units of the 22px view.</summary>
    private const double Gap = 10;

    /// <summary>
    /// The side column the mark needs at a style size: the mark plus a gap on each side, scaled like
    /// the rest of the card (at Size 22 that is 19.8 + 20 ≈ 40).
    /// </summary>
    public static double Column(int size) => Math.Round(size * MarkEm + 2 * Gap * size / 22d, 2);

    /// <summary>
    /// The mark's box on a card laid out in <paramref name="bounds"/> with <paramref name="padding"/>,
    /// for a dialogue line of <paramref name="fontSize"/>, shrunk to fit the left column between its
    /// gaps; <see cref="Rect.Empty"/> when nothing is left of it.
    /// </summary>
    public static Rect Box(Rect bounds, int size, Thickness padding, double fontSize)
    {
        double side = Math.Min(fontSize * MarkEm, padding.Left - 2 * Gap * size / 22d);
        double inner = bounds.Height - padding.Top - padding.Bottom;
        if (bounds.IsEmpty || side <= 0 || inner < side) return Rect.Empty;
        return new Rect(
            bounds.Left + (padding.Left - side) / 2,
            bounds.Top + padding.Top + (inner - side) / 2,
            side, side);
    }
}
