using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Stamina;

/// <summary>An icon found in the strip: where it is, how well it matched, at which interface scale.</summary>
public readonly record struct StaminaAnchor(Rect Icon, double Score, double Scale);

/// <summary>
/// Finds a game's energy readout in a captured strip of the screen. Purely geometric and fully
/// offline: template matching against the game's icon at its configured scales, then a luminance
/// cut around the digits beside it. No OCR engine is involved here; this decides which pixels are
/// digits, not what they say.
///
/// The strip is first brought to the reference interface size. Matching runs on a half resolution
/// copy first, and each candidate found there is re-matched at full resolution around its position.
/// </summary>
public sealed class StaminaLocator : IDisposable
{
    /// <summary>
    /// This is the interface size the icon templates were cut from, and strips are rescaled to it
    /// before matching.
    /// </summary>
    public const int ReferenceWidth = 1920;
    public const int ReferenceHeight = 1080;
    public const string ResourcePrefix = "Kaption.Stamina.";

    /// <summary>
    /// This is the minimum gray-level range in the digit area, out of 255; below it there is no ink
    /// to separate from the background.
    /// </summary>
    private const double MinContrast = 60;
    /// <summary>A glyph no shorter than a quarter of the icon: shorter blobs are not digits.</summary>
    private const double MinGlyphHeight = 0.25;
    /// <summary>A merged run of glyphs must be at least this many typical glyph heights wide to count as a number.</summary>
    private const double MinRunWidth = 2.0;
    /// <summary>Top and bottom slack around the icon height; the digits may sit lower than the icon.</summary>
    private const double VerticalSlack = 0.15;
    /// <summary>Screening pass factor: the first match runs at half resolution.</summary>
    private const double CoarseFactor = 0.5;
    /// <summary>
    /// Screening accepts scores this much below the final threshold, because half-resolution scores
    /// run lower. The full-resolution pass still applies the real threshold.
    /// </summary>
    private const double CoarseSlack = 0.06;
    /// <summary>Pixels each side of a screening hit re-matched at full resolution.</summary>
    private const int RefineMargin = 3;

    private readonly GameStaminaScreen _spec;
    private readonly Mat[] _templates;
    private readonly Mat[] _coarse;
    private readonly double[] _scales;

    public StaminaLocator(GameStaminaScreen spec, Mat template)
    {
        _spec = spec ?? throw new ArgumentNullException(nameof(spec));
        if (template == null || template.Empty())
            throw new ArgumentException("An icon template is required.", nameof(template));

        using Mat bgr = ToBgr(template);
        // Non-positive and repeated scales are dropped. With none left, the icon is used at its
        // native size.
        _scales = (spec.Scales ?? Array.Empty<double>()).Where(s => s > 0).Distinct().ToArray();
        if (_scales.Length == 0)
            _scales = new[] { 1.0 };

        _templates = new Mat[_scales.Length];
        _coarse = new Mat[_scales.Length];
        for (int i = 0; i < _scales.Length; i++)
        {
            _templates[i] = Scaled(bgr, _scales[i]);
            // The screening template is shrunk by the same factor as the screening copy of the
            // strip, so the two stay in proportion.
            _coarse[i] = Scaled(bgr, _scales[i] * CoarseFactor);
        }
    }

    private static Mat Scaled(Mat src, double factor)
    {
        // Each side is held to at least 4 pixels, so a tiny scale cannot produce an empty or
        // degenerate template.
        Size size = new(Math.Max(4, (int)Math.Round(src.Width * factor)), Math.Max(4, (int)Math.Round(src.Height * factor)));
        Mat dst = new();
        // Area interpolation is used for shrinking and linear interpolation for enlarging.
        Cv2.Resize(src, dst, size, 0, 0, factor < 1 ? InterpolationFlags.Area : InterpolationFlags.Linear);
        return dst;
    }

    /// <summary>Locator for the game's configured energy icon, or null if the resource is missing or blank.</summary>
    public static StaminaLocator ForSpec(GameStaminaScreen spec)
    {
        if (spec?.Icon is not { Length: > 0 } icon)
            return null;
        using Stream stream = typeof(StaminaLocator).Assembly.GetManifestResourceStream(ResourcePrefix + icon + ".png");
        if (stream == null)
            return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        using Mat decoded = Cv2.ImDecode(ms.ToArray(), ImreadModes.Color);
        // If the resource does not decode to an image, null is returned in place of a locator.
        if (decoded.Empty())
            return null;
        // A picture of one colour (the blank placeholder shipped until the game's art is cut) scores 1
        // everywhere in MatchTemplate, so it makes no locator either.
        Cv2.MeanStdDev(decoded, out _, out Scalar spread);
        return spread.Val0 + spread.Val1 + spread.Val2 == 0 ? null : new StaminaLocator(spec, decoded);
    }

    /// <summary>
    /// The strip of the screen to examine: the game's own fractions inside the client. Null inputs
    /// or a client too small to hold the strip come back empty.
    /// </summary>
    public static System.Drawing.Rectangle SearchArea(System.Drawing.Rectangle client, GameStaminaScreen spec)
    {
        if (spec?.Search == null || client.Width <= 0 || client.Height <= 0)
            return System.Drawing.Rectangle.Empty;
        int x = client.Left + (int)Math.Floor(client.Width * spec.Search.X);
        int y = client.Top + (int)Math.Floor(client.Height * spec.Search.Y);
        // Width and height are clipped to the client's right and bottom edges, so fractions that
        // overrun the client still yield a strip inside it.
        int w = Math.Min(client.Right - x, (int)Math.Ceiling(client.Width * spec.Search.W));
        int h = Math.Min(client.Bottom - y, (int)Math.Ceiling(client.Height * spec.Search.H));
        return w > 0 && h > 0 ? new System.Drawing.Rectangle(x, y, w, h) : System.Drawing.Rectangle.Empty;
    }

    /// <summary>
    /// Ratio of the client to the interface the templates were cut from, taken on the tighter of the
    /// two axes.
    /// </summary>
    public static double InterfaceScale(System.Drawing.Size client) =>
        Math.Min(client.Width / (double)ReferenceWidth, client.Height / (double)ReferenceHeight);

    /// <summary>Every place the icon appears in the strip, strongest first.</summary>
    public IReadOnlyList<StaminaAnchor> FindIcons(Mat strip, System.Drawing.Size client, int max = 3)
    {
        var hits = new List<StaminaAnchor>();
        if (strip == null || strip.Empty() || client.Width <= 0 || client.Height <= 0)
            return hits;

        double scale = InterfaceScale(client);
        // This also rejects NaN.
        if (!(scale > 0))
            return hits;

        using Mat bgr = ToBgr(strip);
        // The strip is brought to the reference interface size before matching.
        bool rescaled = Math.Abs(scale - 1) > 0.02;
        Mat flat = bgr;
        try
        {
            // real maps reference-size coordinates back to strip pixels; it is 1 when no rescale
            // took place.
            double real = rescaled ? scale : 1;
            if (rescaled)
            {
                flat = new Mat();
                Cv2.Resize(bgr, flat,
                    new Size(Math.Max(1, (int)Math.Round(bgr.Width / scale)), Math.Max(1, (int)Math.Round(bgr.Height / scale))),
                    0, 0, scale > 1 ? InterpolationFlags.Area : InterpolationFlags.Linear);
            }

            using Mat small = new();
            Cv2.Resize(flat, small, new Size(Math.Max(1, (int)Math.Round(flat.Width * CoarseFactor)), Math.Max(1, (int)Math.Round(flat.Height * CoarseFactor))),
                0, 0, InterpolationFlags.Area);
            Rect bounds = new(0, 0, flat.Width, flat.Height);

            for (int i = 0; i < _templates.Length; i++)
            {
                Mat template = _templates[i];
                Mat coarse = _coarse[i];
                // A scale whose template is larger than the image at either resolution cannot
                // match, so it is skipped.
                if (coarse.Width > small.Width || coarse.Height > small.Height ||
                    template.Width > flat.Width || template.Height > flat.Height)
                    continue;

                using Mat response = new();
                Cv2.MatchTemplate(small, coarse, response, TemplateMatchModes.CCoeffNormed);
                for (int hit = 0; hit < max; hit++)
                {
                    // Each pass takes the strongest remaining peak, up to max per scale.
                    Cv2.MinMaxLoc(response, out _, out double coarseScore, out _, out Point top);
                    if (coarseScore < _spec.MinIconScore - CoarseSlack)
                        break;
                    // A normalised response above one is numerically impossible; nothing more at
                    // this scale is trusted.
                    if (coarseScore > 1.001)
                        break;
                    // This blanks a template-sized area around the peak to -1, the lowest
                    // correlation, so the next pass finds a different place rather than a
                    // neighbouring pixel of this one.
                    Rect flag = new(top.X - coarse.Width / 2, top.Y - coarse.Height / 2, coarse.Width, coarse.Height);
                    flag = flag & new Rect(0, 0, response.Width, response.Height);
                    if (flag.Width > 0 && flag.Height > 0)
                        using (Mat zone = new(response, flag))
                            zone.SetTo(new Scalar(-1));

                    // A half-resolution position doubles back to full resolution. The margin
                    // absorbs the pixel lost in halving.
                    Rect window = new Rect(
                        (int)Math.Round(top.X / CoarseFactor) - RefineMargin,
                        (int)Math.Round(top.Y / CoarseFactor) - RefineMargin,
                        template.Width + RefineMargin * 2,
                        template.Height + RefineMargin * 2) & bounds;
                    // If clipping to the strip leaves less room than the template needs, this
                    // candidate is dropped and the remaining peaks are still tried.
                    if (window.Width < template.Width || window.Height < template.Height)
                        continue;
                    using Mat around = new(flat, window);
                    using Mat fine = new();
                    Cv2.MatchTemplate(around, template, fine, TemplateMatchModes.CCoeffNormed);
                    Cv2.MinMaxLoc(fine, out _, out double score, out _, out Point pos);
                    if (score < _spec.MinIconScore || score > 1.001)
                        continue;
                    // The window offset plus the match position is in reference pixels, so it is
                    // scaled by real back into strip coordinates.
                    hits.Add(new StaminaAnchor(new Rect(
                        (int)Math.Round((window.X + pos.X) * real), (int)Math.Round((window.Y + pos.Y) * real),
                        (int)Math.Round(template.Width * real), (int)Math.Round(template.Height * real)), score, _scales[i]));
                }
            }
        }
        finally
        {
            // flat is only a new Mat when rescaled; otherwise it is bgr, which its using statement
            // disposes.
            if (rescaled) flat.Dispose();
        }

        // Overlapping findings, for example from two scales, are one anchor, not two.
        var kept = new List<StaminaAnchor>();
        // Taking hits strongest first means that of overlapping hits, the best score wins.
        foreach (StaminaAnchor hit in hits.OrderByDescending(a => a.Score))
            if (!kept.Any(k => (k.Icon & hit.Icon).Width > 0 && (k.Icon & hit.Icon).Height > 0))
            {
                kept.Add(hit);
                if (kept.Count == max)
                    break;
            }
        return kept;
    }

    /// <summary>
    /// Re-acquire a remembered icon without scanning the whole strip: the same template is matched
    /// only in a small neighbourhood of the remembered position. Confirms only the icon; the number
    /// beside it is cut by <see cref="TryCutNumber"/>.
    /// </summary>
    public bool TryConfirmAt(Mat strip, System.Drawing.Size client, StaminaAnchor remembered, out StaminaAnchor anchor)
    {
        anchor = default;
        if (strip == null || strip.Empty())
            return false;
        // The remembered scale must be exactly one of this locator's scales. It is found by exact
        // equality, so anchors from another locator or a changed spec fail here.
        int index = Array.IndexOf(_scales, remembered.Scale);
        double scale = InterfaceScale(client);
        if (index < 0 || !(scale > 0))
            return false;

        bool rescaled = Math.Abs(scale - 1) > 0.02;
        double real = rescaled ? scale : 1;
        // A few pixels either side absorb small shifts and the rounding of the rescale.
        int margin = (int)Math.Ceiling(3 * real);
        // The remembered rectangle is in strip coordinates, so the window is cut from the strip
        // before any rescaling.
        Rect window = new Rect(
            remembered.Icon.X - margin, remembered.Icon.Y - margin,
            remembered.Icon.Width + margin * 2, remembered.Icon.Height + margin * 2)
            & new Rect(0, 0, strip.Width, strip.Height);
        if (window.Width <= 0 || window.Height <= 0)
            return false;

        using Mat patch = new(strip, window);
        using Mat bgr = ToBgr(patch);
        Mat flat = bgr;
        try
        {
            if (rescaled)
            {
                flat = new Mat();
                Cv2.Resize(bgr, flat,
                    new Size(Math.Max(1, (int)Math.Round(bgr.Width / scale)), Math.Max(1, (int)Math.Round(bgr.Height / scale))),
                    0, 0, scale > 1 ? InterpolationFlags.Area : InterpolationFlags.Linear);
            }

            Mat template = _templates[index];
            if (flat.Width < template.Width || flat.Height < template.Height)
                return false;
            using Mat response = new();
            Cv2.MatchTemplate(flat, template, response, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(response, out _, out double score, out _, out Point pos);
            if (score < _spec.MinIconScore || score > 1.001)
                return false;
            // The match position is in rescaled pixels inside the window, so it is scaled by real
            // before the window origin is added.
            anchor = new StaminaAnchor(new Rect(
                window.X + (int)Math.Round(pos.X * real), window.Y + (int)Math.Round(pos.Y * real),
                (int)Math.Round(template.Width * real), (int)Math.Round(template.Height * real)), score, _scales[index]);
            return true;
        }
        finally
        {
            if (rescaled) flat.Dispose();
        }
    }

    /// <summary>
    /// Band of the digits belonging to one icon, in strip coordinates, or false if nothing digit
    /// shaped lies beside it. Beside-and-aligned only: the number is on the same line as the icon.
    /// </summary>
    public bool TryCutNumber(Mat strip, StaminaAnchor anchor, out Rect line)
    {
        line = default;
        if (strip == null || strip.Empty() || _spec.Digits == null)
            return false;

        int h = anchor.Icon.Height;
        int slack = (int)Math.Ceiling(h * VerticalSlack);
        // From the icon's own edge so the cut never reaches back across the icon.
        Rect area = new Rect(anchor.Icon.Right,
                        anchor.Icon.Top - slack,
                        (int)Math.Round(h * _spec.Digits.Width),
                        h + slack * 2) & new Rect(0, 0, strip.Width, strip.Height);
        // The area must be at least one icon height wide and half an icon height tall to hold a
        // digit.
        if (area.Width < h || area.Height < h / 2)
            return false;

        using Mat patch = new(strip, area);
        using Mat bgr = ToBgr(patch);
        using Mat gray = new();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

        Cv2.MinMaxLoc(gray, out double low, out double high);
        if (high - low < MinContrast)
            return false;

        using Mat ink = new();
        // The threshold is relative to the brightest pixel, so digits stay bright ink under any
        // overall brightness. For example, with high = 200 and an ink level of 0.6, the cut is at
        // 120.
        Cv2.Threshold(gray, ink, high * _spec.Digits.InkLevel, 255, ThresholdTypes.Binary);
        using Mat labels = new();
        using Mat stats = new();
        using Mat centroids = new();
        int count = Cv2.ConnectedComponentsWithStats(ink, labels, stats, centroids, PixelConnectivity.Connectivity8, MatType.CV_32S);

        var glyphs = new List<Rect>();
        // Label 0 is the background, so counting starts at 1.
        for (int label = 1; label < count; label++)
        {
            var blob = new Rect(stats.At<int>(label, 0), stats.At<int>(label, 1), stats.At<int>(label, 2), stats.At<int>(label, 3));
            if (blob.Height >= h * MinGlyphHeight)
                glyphs.Add(blob);
        }
        if (glyphs.Count == 0)
            return false;

        glyphs.Sort((a, b) => a.X.CompareTo(b.X));
        // The median height is used so that a stray tall or short blob does not set the scale for
        // gaps and widths.
        int typical = glyphs.Select(g => g.Height).OrderBy(v => v).ToArray()[glyphs.Count / 2];
        double gap = typical * _spec.Digits.MaxGap;

        Rect first = glyphs[0];
        // The leftmost glyph must begin within MaxStart icon heights of the icon edge; otherwise
        // the ink belongs to something else.
        if (first.X > h * _spec.Digits.MaxStart)
            return false;   // nothing sits within reading distance of the icon

        Rect merged = first;
        // Glyphs are merged left to right and merging stops at the first gap wider than allowed,
        // so only the run next to the icon is kept.
        for (int i = 1; i < glyphs.Count && glyphs[i].X - merged.Right <= gap; i++)
            merged |= glyphs[i];

        // A real number is wider than a lone mark: compare its horizontal extent against the
        // typical glyph height.
        if (merged.Width < typical * MinRunWidth)
            return false;

        // Padding of half a glyph height sideways and 0.4 vertically leaves margin around the
        // digits, then the band is clipped to the strip.
        int padX = (int)Math.Ceiling(typical * 0.5);
        int padY = (int)Math.Ceiling(typical * 0.4);
        line = new Rect(area.X + merged.X - padX, area.Y + merged.Y - padY,
                        merged.Width + padX * 2, merged.Height + padY * 2) & new Rect(0, 0, strip.Width, strip.Height);
        return line.Width > 0 && line.Height > 0;
    }

    private static Mat ToBgr(Mat src)
    {
        switch (src.Channels())
        {
            case 1: return src.CvtColor(ColorConversionCodes.GRAY2BGR);
            case 4: return src.CvtColor(ColorConversionCodes.BGRA2BGR);
            // Three-channel input is copied, so the caller always owns and disposes a separate
            // Mat.
            default: return src.Clone();
        }
    }

    public void Dispose()
    {
        // These arrays are always filled by the constructor; the null checks only guard entries.
        foreach (Mat m in _templates) m?.Dispose();
        foreach (Mat m in _coarse) m?.Dispose();
    }
}
