using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// What <see cref="OverlayTextLayout.Build"/> produces: one geometry for all lines, ready to stroke.
///
/// Geometry rather than TextBlock so the outline is a single <c>Pen</c> over one path.
/// </summary>
public sealed class OverlayTextBlockLayout
{
    /// <summary>
    /// Zero size and no lines, for callers that have nothing to draw.
    /// </summary>
    public static readonly OverlayTextBlockLayout Empty = new(Geometry.Empty, 0, 0, 0, Array.Empty<double>());

    public OverlayTextBlockLayout(Geometry geometry, double width, double height, int lines, IReadOnlyList<double> lineWidths)
    {
        Geometry = geometry;
        Width = width;
        Height = height;
        Lines = lines;
        LineWidths = lineWidths;
    }

    public Geometry Geometry { get; }

    /// <summary>Widest line, not the requested box - the panel hugs the text.</summary>
    public double Width { get; }
    public double Height { get; }
    public int Lines { get; }

    /// <summary>Measured width of each line.</summary>
    public IReadOnlyList<double> LineWidths { get; }
}

/// <summary>
/// Lays out the overlay's text: wraps it to the column, optionally balances the line breaks,
/// adds letter spacing glyph by glyph and aligns each line, all into one geometry.
/// </summary>
public static class OverlayTextLayout
{
    // How hard the balancer searches: each step halves the remaining range of column widths.
    const int BalanceSteps = 9;

    /// <summary>Build the block for a fixed column width (<c>double.PositiveInfinity</c> for an unbounded one).</summary>
    /// <param name="emSize">Em size in DIPs.</param>
    /// <param name="balance">Narrow the column before committing - <c>text-wrap: balance</c>.</param>
    public static OverlayTextBlockLayout Build(string text, Typeface typeface, double emSize, double maxWidth, double trackingEm, bool balance, TextAlignment alignment, double pixelsPerDip, CultureInfo culture = null)
    {
        // A non-positive or NaN em size falls back to 1 so that FormattedText gets a usable size.
        if (emSize <= 0 || double.IsNaN(emSize))
        {
            emSize = 1;
        }

        culture ??= CultureInfo.CurrentUICulture;
        if (pixelsPerDip <= 0)
        {
            pixelsPerDip = 1;
        }

        text ??= string.Empty;
        // Empty or null text yields no lines and zero width, but keeps the height of one line so
        // the panel does not collapse.
        if (text.Length == 0)
        {
            // A line with no glyphs still occupies a line box.
            var blank = Make(" ", typeface, emSize, double.PositiveInfinity, pixelsPerDip, culture);
            return new OverlayTextBlockLayout(Geometry.Empty, 0, blank.Height, 0, Array.Empty<double>());
        }

        // Tracking converts from em to DIPs; 0.03 em at 26 DIPs is 0.78 per gap.
        var tracking = trackingEm * emSize;

        // A zero, negative, NaN or infinite width all mean the column is unbounded.
        var bounded = maxWidth > 0 && !double.IsInfinity(maxWidth) && !double.IsNaN(maxWidth);

        var fit = Fit(text, typeface, emSize, bounded ? maxWidth : double.PositiveInfinity, tracking, pixelsPerDip, culture);
        var laid = fit;

        if (balance && bounded && fit.Lines.Count >= 2)
        {
            // The greedy width is a hard ceiling: balance never wraps into more lines than the text
            // does on its own.
            var floor = Math.Max(1, fit.MaxWidth / fit.Lines.Count * 0.5);
            // The extra 0.5 lets the first candidate reproduce the greedy width itself.
            var hi = fit.MaxWidth + 0.5;

            // The search runs at most 9 halvings and stops early once the range is under 1 DIP.
            for (var step = 0; step < BalanceSteps && hi - floor > 1; step++)
            {
                var candidate = (floor + hi) / 2;
                var narrowed = Fit(text, typeface, emSize, candidate, tracking, pixelsPerDip, culture);
                // A narrowing that overflows or over-wraps is over the line; keep the last good one.
                if (narrowed.Lines.Count <= fit.Lines.Count && narrowed.MaxWidth <= candidate + 0.5)
                {
                    hi = candidate;
                    laid = narrowed;
                    continue;
                }

                // A failed candidate raises the floor, so the search moves back toward wider
                // columns.
                floor = candidate;
            }
        }

        return Draw(laid, alignment);
    }

    /// <summary>Lay out at <paramref name="width"/>, re-wrapping narrower while a line refuses to fit.</summary>
    static Laid Fit(string text, Typeface tf, double em, double width, double tracking, double ppd, CultureInfo culture)
    {
        var wrap = width;
        Laid laid = null;
        // Tracking is added after FormattedText wraps, so a line can still overflow the box. Each
        // pass wraps narrower by the overflow, and the loop gives up after 5 passes or once the
        // wrap is under one em.
        for (var pass = 0; pass < 5; pass++)
        {
            laid = Lay(text, tf, em, wrap, tracking, ppd, culture);
            if (double.IsInfinity(width) || laid.MaxWidth <= width + 0.5 || wrap < em)
            {
                break;
            }

            // For a width of 300 and a measured width of 320, the next wrap is 300 − (320 − 300 +
            // 0.5) = 279.5.
            wrap -= laid.MaxWidth - width + 0.5;
        }

        return laid;
    }

    static Laid Lay(string text, Typeface tf, double em, double wrap, double tracking, double ppd, CultureInfo culture)
    {
        var whole = Make(text, tf, em, wrap, ppd, culture);

        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // Drawing into a DrawingGroup exposes the GlyphRuns that FormattedText produced, which
            // carry real positions and advances.
            dc.DrawText(whole, new Point(0, 0));
        }

        var runs = new List<GlyphRun>();
        Collect(drawing, runs);

        var laid = new Laid { Height = whole.Height };

        // Right-to-left and sideways runs are left untracked.
        laid.Tracking = runs.Any(r => (r.BidiLevel & 1) == 1 || r.IsSideways) ? 0 : tracking;

        // Runs grouped into lines by baseline, left to right within a line.
        foreach (var run in runs.OrderBy(r => Math.Round(r.BaselineOrigin.Y, 1)).ThenBy(r => r.BaselineOrigin.X))
        {
            var line = laid.Lines.LastOrDefault();
            if (line == null || Math.Abs(line.Baseline - run.BaselineOrigin.Y) > 0.5)
            {
                line = new Line { Baseline = run.BaselineOrigin.Y };
                laid.Lines.Add(line);
            }

            line.Runs.Add(run);
        }

        foreach (var line in laid.Lines)
        {
            line.Left = line.Runs.Min(r => r.BaselineOrigin.X);
            var end = line.Left;
            var glyphs = 0;
            foreach (var run in line.Runs)
            {
                // A line ends at its furthest run end, not at the last run's end.
                end = Math.Max(end, run.BaselineOrigin.X + run.AdvanceWidths.Sum());
                glyphs += run.GlyphIndices.Count;
            }

            // Trailing whitespace does not count towards the line's width.
            var tail = line.Runs[line.Runs.Count - 1];
            var ws = 0;
            if (tail.Characters != null)
            {
                for (var i = tail.Characters.Count - 1; i >= 0 && char.IsWhiteSpace(tail.Characters[i]); i--)
                {
                    ws++;
                }
            }

            // Character and glyph counts can differ, so the number of whitespace glyphs stripped
            // is capped by the advance count.
            ws = Math.Min(ws, tail.AdvanceWidths.Count);
            for (var i = 0; i < ws; i++)
            {
                end -= tail.AdvanceWidths[tail.AdvanceWidths.Count - 1 - i];
            }

            line.TrailingSpaces = ws;
            // Tracking falls between visible glyphs only. Ten glyphs with one trailing space give
            // 8 gaps.
            var visible = Math.Max(0, glyphs - ws - 1);
            line.Width = Math.Max(0, end - line.Left + laid.Tracking * visible);
            laid.MaxWidth = Math.Max(laid.MaxWidth, line.Width);
        }

        return laid;
    }

    static OverlayTextBlockLayout Draw(Laid laid, TextAlignment alignment)
    {
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        var lineWidths = new List<double>(laid.Lines.Count);

        foreach (var line in laid.Lines)
        {
            lineWidths.Add(line.Width);

            // Alignment is measured against the widest line, not the requested box.
            var offset = alignment switch
            {
                TextAlignment.Right => laid.MaxWidth - line.Width,
                TextAlignment.Center => (laid.MaxWidth - line.Width) / 2,
                _ => 0d,
            };
            // Subtracting Left moves each line's first ink to the alignment offset.
            var x = offset - line.Left;
            var glyphsBefore = 0;
            // This count includes every glyph on the line, so Respace can tell which glyph is the
            // last visible one.
            var visible = line.Runs.Sum(r => r.GlyphIndices.Count) - line.TrailingSpaces;

            foreach (var run in line.Runs)
            {
                var glyphs = (laid.Tracking == 0 ? run : Respace(run, laid.Tracking, glyphsBefore, visible)).BuildGeometry();
                if (!glyphs.IsEmpty())
                {
                    // Each run also shifts right by the tracking already added by earlier runs on
                    // the same line.
                    var moved = x + laid.Tracking * glyphsBefore;
                    glyphs.Transform = new TranslateTransform(moved, 0);
                    group.Children.Add(glyphs);
                }

                glyphsBefore += run.GlyphIndices.Count;
            }
        }

        // The empty result is returned unfrozen because there is no group to share.
        if (group.Children.Count == 0)
        {
            return new OverlayTextBlockLayout(Geometry.Empty, laid.MaxWidth, laid.Height, laid.Lines.Count, lineWidths);
        }

        // A frozen group can be read from other threads and cannot be changed afterwards.
        group.Freeze();
        return new OverlayTextBlockLayout(group, laid.MaxWidth, laid.Height, laid.Lines.Count, lineWidths);
    }

    /// <summary>
    /// A run with its letters spread apart by <paramref name="tracking"/>.
    ///
    /// <c>glyphsBefore</c>/<c>visibleOnLine</c> locate the run on its line, so the last visible
    /// glyph and the trailing spaces get no extra advance.
    /// </summary>
    static GlyphRun Respace(GlyphRun run, double tracking, int glyphsBefore, int visibleOnLine)
    {
        var advances = new double[run.AdvanceWidths.Count];
        for (var index = 0; index < advances.Length; index++)
        {
            var global = glyphsBefore + index;
            // Every glyph before the last visible one gets the extra advance; the last visible
            // glyph and trailing spaces keep their natural advance.
            advances[index] = run.AdvanceWidths[index] + (global < visibleOnLine - 1 ? tracking : 0);
        }

        // Everything but the advances is shared with the original run.
        return new GlyphRun(
            run.GlyphTypeface,
            run.BidiLevel,
            run.IsSideways,
            run.FontRenderingEmSize,
            run.PixelsPerDip,
            run.GlyphIndices,
            run.BaselineOrigin,
            advances,
            run.GlyphOffsets,
            run.Characters,
            run.DeviceFontName,
            run.ClusterMap,
            run.CaretStops,
            run.Language);
    }

    static void Collect(Drawing drawing, List<GlyphRun> runs)
    {
        switch (drawing)
        {
            case DrawingGroup group:
                foreach (var child in group.Children)
                {
                    Collect(child, runs);
                }

                break;
            // Only GlyphRunDrawings that carry a run are collected; other drawing types are
            // ignored.
            case GlyphRunDrawing { GlyphRun: { } run }:
                runs.Add(run);
                break;
        }
    }

    static FormattedText Make(string text, Typeface tf, double em, double wrap, double ppd, CultureInfo culture)
    {
        // Alignment is applied per line in Draw; a justified FormattedText would stretch every non-final wrapped line to the box width.
        var formatted = new FormattedText(text, culture, FlowDirection.LeftToRight, tf, em, Brushes.White, ppd)
        {
            TextAlignment = TextAlignment.Left,
            Trimming = TextTrimming.None,
        };

        if (wrap > 0 && !double.IsInfinity(wrap) && !double.IsNaN(wrap))
        {
            // MaxTextWidth is kept at least 1 so that a tiny positive wrap still produces a valid
            // column.
            formatted.MaxTextWidth = Math.Max(1, wrap);
        }

        return formatted;
    }

    sealed class Line
    {
        public double Baseline;
        public double Width;
        public int TrailingSpaces;
        public readonly List<GlyphRun> Runs = [];
        /// <summary>
        /// Starts high so the minimum run X found in Lay replaces it.
        /// </summary>
        public double Left = double.MaxValue;
    }

    sealed class Laid
    {
        public double Height;
        public double MaxWidth;
        public double Tracking;
        public readonly List<Line> Lines = [];
    }
}
