using System;
using System.Windows;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// One place for every knob the overlay understands, handed to the renderers.
///
/// Sizes are in units of the original 22px view so a renderer never forgets to scale; the constants
/// below are the tuned proportions.
/// </summary>
public sealed record OverlayStyle
{
    public const string SizeKey = "Size";
    public const string OpacityKey = "SubtitleBgOpacity";
    public const string PadKey = "Pad";
    /// <summary>Older single family key. Read for old configs; nothing writes it any more.</summary>
    public const string LegacyFontKey = "FontFamily";
    /// <summary>The overlay font family. Unset reads the legacy key underneath.</summary>
    public const string FontKey = "Overlay.Font";
    /// <summary>A stroke around the text. 0..4 logical pixels.</summary>
    public const string OutlineKey = "Overlay.Outline";
    /// <summary>Extra tracking in em fractions: 0.08 is airy, -0.02 is tight.</summary>
    public const string LetterSpacingKey = "Overlay.LetterSpacing";
    public const string AutoDarkenKey = "Overlay.AutoDarken";
    public const string MarkKey = "Overlay.Mark";
    public const int MinSize = 10;
    public const int MaxSize = 36;
    public const int MinPad = -500;
    public const int MaxPad = 500;
    /// <summary>The gap kept behind the snug Cinema strips.</summary>
    public const double CinemaGap = 16;
    /// <summary>The inset the overlay window keeps from the playing area's edges.</summary>
    public const double WindowMargin = 5;

    public static OverlayStyle Default { get; } = new OverlayStyle();

    public int Size { get; init; } = 22;

    public string FontFamily { get; init; } = "Source Sans 3";

    public int BackgroundOpacity { get; init; } = 176;

    public double Outline { get; init; } = 1d;

    public double LetterSpacing { get; init; }

    public bool AutoDarken { get; init; } = true;

    public bool Mark { get; init; }

    public int? PadVertical { get; init; }

    public int PadHorizontal { get; init; }

    /// <summary>
    /// Sizes scale against the 22px view, so Size 33 gives a Scale of 1.5 and Size 11 gives 0.5.
    /// </summary>
    public double Scale => Size / 22d;

    public double RenderSize => Size * OverlayFonts.FaceScale(FontFamily);

    /// <summary>
    /// Rounded to two decimals. For example, an outline of 1 at Size 26 gives 1 × 1.1818 ≈ 1.18.
    /// </summary>
    public double StrokeThickness => Math.Round(Outline * Scale, 2);

    public double ShadowOffset => Math.Round(2d * Scale, 2);

    public FontWeight Weight => Size >= 20 ? FontWeights.SemiBold : FontWeights.Bold;

    /// <summary>
    /// Small sizes get 0.012 em more tracking and sizes above 30 get 0.006 em less; the user's
    /// LetterSpacing is added on top. At Size 16 with 0.03 the result is 0.042 em.
    /// </summary>
    public double Tracking => (Size < 18 ? 0.012 : Size > 30 ? -0.006 : 0d) + LetterSpacing;

    /// <summary>
    /// At Size 22 this is round(14.96) = 15. The floor of 11 takes over from Size 15 down
    /// (round(10.2) = 10, which becomes 11).
    /// </summary>
    public double HeaderSize => Math.Max(11d, Math.Round(Size * 0.68));

    /// <summary>
    /// At Size 22 this is 19; below Size 15 it stays at 12.
    /// </summary>
    public double AnswerSize => Math.Max(12, Size - 3);

    Thickness BasePadding => new Thickness(18d * Scale, 10d * Scale, 18d * Scale, 12d * Scale);

    public Thickness Padding
    {
        get
        {
            var basePadding = BasePadding;
            if (!Mark)
            {
                return basePadding;
            }

            // With the mark shown, both sides widen to the mark's column, but never below the base
            // padding.
            var side = Math.Max(basePadding.Left, KaptionMarkLayout.Column(Size));
            return new Thickness(side, basePadding.Top, side, basePadding.Bottom);
        }
    }

    public double CornerRadius => 10d * Scale;

    public static OverlayStyle PresetValues(OverlayPreset preset) => preset switch
    {
        OverlayPreset.Contrast => new OverlayStyle
        {
            Size = 22, BackgroundOpacity = 230, Outline = 2d, LetterSpacing = 0d,
        },
        OverlayPreset.Cinema => new OverlayStyle
        {
            Size = 26, BackgroundOpacity = 179, Outline = 1d, LetterSpacing = 0.03d,
        },
        _ => new OverlayStyle
        {
            Size = 22, BackgroundOpacity = 176, Outline = 1d, LetterSpacing = 0d,
        },
    };

    /// <summary>Applying a preset resets the four knobs it means; Cinema also snugs the padding to the live window.</summary>
    public OverlayStyle WithPreset(OverlayPreset preset, double referenceWindowHeight = 0)
    {
        var v = PresetValues(preset);
        // Only these four knobs change; font, AutoDarken, Mark and padding carry over from the
        // current style.
        var r = this with { Size = v.Size, BackgroundOpacity = v.BackgroundOpacity, Outline = v.Outline, LetterSpacing = v.LetterSpacing };
        // Without a positive window height, Cinema keeps the current padding.
        if (preset == OverlayPreset.Cinema && referenceWindowHeight > 0)
        {
            r = r with { PadHorizontal = 0, PadVertical = SnugPad(referenceWindowHeight) };
        }
        return r;
    }

    /// <summary>
    /// The snug Cinema padding for <paramref name="referenceWindowHeight"/>: the
    /// <see cref="CinemaGap"/> sits behind each strip.
    /// </summary>
    public static int SnugPad(double referenceWindowHeight) =>
        -(int)Math.Round(CinemaGap + referenceWindowHeight - WindowMargin);

    /// <summary>Which preset these knobs add up to; null once the user has changed one by hand.</summary>
    public OverlayPreset? MatchingPreset()
    {
        // The first preset whose values match wins, so enum order decides ties between presets
        // with identical values.
        foreach (OverlayPreset p in Enum.GetValues(typeof(OverlayPreset)))
        {
            var v = PresetValues(p);
            // The tolerances absorb rounding from a config round trip: 0.01 for outline and 0.001
            // for letter spacing.
            if (v.Size == Size && v.BackgroundOpacity == BackgroundOpacity && Math.Abs(v.Outline - Outline) < 0.01 && Math.Abs(v.LetterSpacing - LetterSpacing) < 0.001)
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>Reads the style from config.</summary>
    public static OverlayStyle FromConfig()
    {
        // Unset - an old config - falls through to the single family key; the old system default
        // falls back to the built-in family.
        var font = Config.Has(FontKey) ? Config.Get<string>(FontKey, null) : null;
        // An empty or whitespace-only value counts as unset, the same as a missing key.
        if (string.IsNullOrWhiteSpace(font))
        {
            var legacy = Config.Get<string>(LegacyFontKey, null);
            // The legacy value is compared trimmed and case-insensitively.
            font = string.IsNullOrWhiteSpace(legacy) || string.Equals(legacy.Trim(), "Segoe UI", StringComparison.OrdinalIgnoreCase)
                ? "Source Sans 3"
                : legacy.Trim();
        }

        // Out-of-range config values are pulled into range rather than rejected; a stored Size of
        // 40 loads as 36 and an opacity of 300 loads as 255.
        var style = new OverlayStyle
        {
            Size = Math.Clamp(Config.Get<int>(SizeKey, Default.Size), MinSize, MaxSize),
            FontFamily = font,
            BackgroundOpacity = Math.Clamp(Config.Get<int>(OpacityKey, Default.BackgroundOpacity), 0, 255),
            Outline = Math.Clamp(Config.Get<double>(OutlineKey, Default.Outline), 0d, 4d),
            LetterSpacing = Math.Clamp(Config.Get<double>(LetterSpacingKey, Default.LetterSpacing), -0.05d, 0.12d),
            AutoDarken = Config.Get<bool>(AutoDarkenKey, Default.AutoDarken),
            Mark = Config.Get<bool>(MarkKey, Default.Mark),
        };

        // No Pad key is no vertical padding.
        return style with
        {
            PadVertical = Config.Has(PadKey) ? Config.GetPad(0) : null,
            PadHorizontal = Config.GetPadHorizontal(0),
        };
    }

    public void Save(OverlayStyle saved)
    {
        // With no baseline given, the comparison is against what config holds right now.
        saved ??= FromConfig();

        // Only write what actually moved.
        if (Size != saved.Size)
        {
            Config.Set(SizeKey, Size);
        }

        if (BackgroundOpacity != saved.BackgroundOpacity)
        {
            Config.Set(OpacityKey, BackgroundOpacity);
        }

        // Float knobs compare with a tolerance so that rounding noise does not rewrite the key.
        if (Math.Abs(Outline - saved.Outline) > 0.001d)
        {
            Config.Set(OutlineKey, Outline);
        }

        if (Math.Abs(LetterSpacing - saved.LetterSpacing) > 0.0001d)
        {
            Config.Set(LetterSpacingKey, LetterSpacing);
        }

        if (AutoDarken != saved.AutoDarken)
        {
            Config.Set(AutoDarkenKey, AutoDarken);
        }

        if (Mark != saved.Mark)
        {
            Config.Set(MarkKey, Mark);
        }

        if (!string.Equals(FontFamily, saved.FontFamily, StringComparison.Ordinal))
        {
            Config.Set(FontKey, FontFamily);
        }

        // Both pads live in one key as a [vertical, horizontal] pair. A change to either rewrites
        // the pair, and removing the key drops the horizontal value with it.
        if (PadVertical != saved.PadVertical || PadHorizontal != saved.PadHorizontal)
        {
            // No vertical padding removes the key outright.
            if (PadVertical is { } vertical)
            {
                Config.Set(PadKey, new[] { vertical, PadHorizontal });
            }
            else
            {
                Config.Remove(PadKey);
            }
        }
    }

    /// <summary>Drops our keys so the overlay reverts to its built-in defaults.</summary>
    public static void ResetConfig()
    {
        foreach (var key in new[]
        {
            SizeKey, OpacityKey, OutlineKey, LetterSpacingKey, AutoDarkenKey, MarkKey, FontKey, LegacyFontKey, PadKey,
            // The older keys are in here too: a reset has to leave the next load on defaults.
            "MaxOverlayWidth", "MaxOverlayHeight", "AutoShrinkText",
        })
        {
            // Only keys that exist are removed.
            if (Config.Has(key))
            {
                Config.Remove(key);
            }
        }
    }
}
