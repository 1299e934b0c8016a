using System.Globalization;
using System.IO;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Data;
using OpenCvSharp;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// Crops of what the reader settled on, one folder per game, so a misread can be looked at later.
/// A reused result with the same outcome and value as the last saved one is not saved again, and a
/// miss is saved at most once a minute.
/// </summary>
public sealed class StaminaSampleSaver
{
    /// <summary>
    /// Joined under each game's data folder by FolderFor, so games never share samples.
    /// </summary>
    public const string FolderName = "stamina-samples";

    /// <summary>The folder samples are written to.</summary>
    public string Folder => _dir;

    public StaminaSampleSaver(string gameId, int limit)
        : this(FolderFor(gameId), limit, false) { }

    private readonly string _dir;
    private readonly AssistSampleSaver _files;
    private StaminaSample _lastSaved;
    /// <summary>
    /// MinValue lets the very first miss through the once-a-minute gate.
    /// </summary>
    private DateTimeOffset _lastMiss = DateTimeOffset.MinValue;

    /// <summary>
    /// The byte cap is the assist samples' one, next to the file limit.
    /// </summary>
    internal StaminaSampleSaver(string dir, int limit, bool capacityIsExplicit = false)
    {
        _dir = dir;
        _files = new AssistSampleSaver(dir, limit, AssistSettings.SampleBytes);
    }

    /// <summary>The sample folder inside the game's data folder.</summary>
    public static string FolderFor(string gameId)
        => Path.Combine(GameDataPaths.GameDir(gameId), FolderName);

    /// <summary>How often a miss may be saved.</summary>
    public static readonly TimeSpan MissEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Keeps a sample worth keeping: each newly accepted number or refusal, and the miss once a
    /// minute. Returns what the file saver returns, or null when nothing was saved.
    /// </summary>
    public string? Save(Mat strip, StaminaSample sample, DateTimeOffset now)
    {
        // An empty or absent capture has nothing to crop, and no state is touched, so the miss
        // gate and last-saved value stay as they were.
        if (strip is null || strip.Empty()) return null;

        // Holds a crop made here; the finally below disposes it but never the caller's strip.
        Mat? saved = null;
        try
        {
            string tag;
            switch (sample.Outcome)
            {
                case StaminaSampleOutcome.NoIcon:
                    // Misses repeat every frame while no icon is on screen, so only one per
                    // MissEvery is kept.
                    if (now - _lastMiss < MissEvery) return null;
                    _lastMiss = now;
                    saved = strip;
                    tag = "no-icon";
                    break;
                case StaminaSampleOutcome.ReaderBusy:
                    // A busy reader says nothing about the picture, so it is never kept and does
                    // not count as the last saved.
                    return null;
                default:
                    // Only reused results are skipped; a fresh recognition with the same value is
                    // still saved, since it is a new picture.
                    if (sample.Reused && _lastSaved.Outcome == sample.Outcome
                        && _lastSaved.Value == sample.Value)
                        return null;
                    // A zero-width line means no number was cut, so the whole strip is saved
                    // instead.
                    saved = sample.Line.Width > 0
                        ? new Mat(strip, Around(sample.Line, strip))
                        : strip;
                    // A read value goes into the tag, e.g. "read-160"; invariant culture keeps it
                    // free of group separators.
                    tag = sample.Outcome == StaminaSampleOutcome.Read
                        ? "read-" + sample.Value.ToString(CultureInfo.InvariantCulture)
                        : sample.Outcome == StaminaSampleOutcome.Refused
                            ? "refused" : "no-number";
                    break;
            }
            // Updated before the file write, so a failed write still suppresses the next identical
            // reused result.
            _lastSaved = sample;
            return _files.Save(saved, tag, now);
        }
        finally
        {
            // Only a crop made here is disposed; the strip and a miss that saved the strip whole
            // belong to the caller.
            if (saved is not null && !ReferenceEquals(saved, strip))
                saved.Dispose();
        }
    }

    /// <summary>
    /// The whole line, held from well before the icon to past the number - so a line that slipped
    /// out of the parser's place at the size a sample is cut at is still on disk.
    /// </summary>
    private static Rect Around(Rect line, Mat strip)
    {
        // Padding scales with the line height: a 20-pixel line at x=100 is widened to x=40 and 5
        // heights wider, and grown by half a height above and below.
        var pad = line.Height;
        var left = line.X - pad * 3;
        // Intersecting with the strip clips the padded box to the image, so the Mat sub-view never
        // reaches outside it.
        return new Rect(left, line.Y - pad / 2,
                        line.Width + pad * 5, line.Height + pad)
               & new Rect(0, 0, strip.Width, strip.Height);
    }
}
