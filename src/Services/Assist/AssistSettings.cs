using System;
using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// Turns the in-game helper on and off per reader, and reads the keys an older build saved.
/// </summary>
///
/// <remarks>
/// Stamina keeps its own switch in <see cref="StaminaSettings"/>; every other reader is switched by
/// <c>Assist.Reader.</c> followed by its id.
/// </remarks>
public static class AssistSettings
{
    /// <summary>The reader Stamina runs as.</summary>
    public const string StaminaReader = "stamina";

    /// <summary>
    /// The key a reader is switched by. Stamina is the exception, see <see cref="IsOn"/>.
    /// </summary>
    public const string ReaderKeyPrefix    = "Assist.Reader.";
    public const string SaveSamplesKey     = "Assist.SaveSamples";
    public const string SampleLimitKey     = "Assist.SampleLimit";
    public const string SampleMegabytesKey = "Assist.SampleMegabytes";

    /// <summary>
    /// Stored values outside these bounds are clamped on read rather than rejected, e.g. 3 reads as
    /// 10 and 9000 as 5000.
    /// </summary>
    public const int DefaultSampleLimit     = 200;
    public const int MinSampleLimit         = 10;
    public const int MaxSampleLimit         = 5000;

    /// <summary>
    /// Megabytes are stored and bytes returned; the default of 20 gives 20 × 1024 × 1024 =
    /// 20,971,520 bytes.
    /// </summary>
    public const int DefaultSampleMegabytes = 20;
    public const int MinSampleMegabytes     = 1;
    public const int MaxSampleMegabytes     = 500;

    /// <summary>A reader turned on or off.</summary>
    public static event Action? Changed;

    static AssistSettings()
    {
        // Stamina's switch lives in its own settings, so its changes are passed on here.
        StaminaSettings.Changed += () => Changed?.Invoke();
    }

    public static bool IsOn(string readerId)
    {
        if (string.IsNullOrEmpty(readerId)) return false;

        // Stamina keeps its own switch.
        if (readerId == StaminaReader) return StaminaSettings.Enabled;

        // Keyed on the id, so a reader of the same id is switched on or off for every game at
        // once; AnyOn relies on this.
        return Config.Get(ReaderKeyPrefix + readerId, false);
    }

    /// <summary>
    /// Turn a reader on or off. Does nothing for an empty id, or when the reader is already as asked.
    /// </summary>
    public static void SetOn(string readerId, bool on)
    {
        // Checked through IsOn, so a request that changes nothing writes no config and raises no
        // Changed.
        if (string.IsNullOrEmpty(readerId) || IsOn(readerId) == on) return;

        if (readerId == StaminaReader)
        {
            // No Changed raised here: StaminaSettings.Changed is passed on by the static
            // constructor, so raising it too would fire twice.
            StaminaSettings.Enabled = on;
            return;
        }

        Config.Set(ReaderKeyPrefix + readerId, on);
        Changed?.Invoke();
    }

    /// <summary>Whether any reader on any game is switched on.</summary>
    public static bool AnyOn(GameRegistry? games)
    {
        if (games == null) return false;

        // A game with no Assist section or no readers counts as all off.
        return games.Listed.Any(g =>
            g.Desktop?.Assist?.Readers != null && g.Desktop.Assist.Readers.Keys.Any(IsOn));
    }

    /// <summary>
    /// Write every reader's output and frames to disk. Off by default.
    /// </summary>
    public static bool SaveSamples
    {
        // A user who had saved samples before this moved to its own switch would otherwise find collection
        // stopped with nothing to say why, so the retired key still counts.
        get => Config.Get<bool>(SaveSamplesKey, false) || Config.Get<bool>("Stamina.SaveSamples", false);
        set
        {
            // Compared against the combined getter, so setting false while only the retired key is
            // set still goes on to remove it.
            if (SaveSamples == value) return;

            // Both keys written in one call, so the config never holds the new key while the
            // retired one still overrides it.
            Config.SetMany(new[]
            {
                new KeyValuePair<string, object>(SaveSamplesKey, value),
                // Removed rather than just false, so the config file does not keep a key nothing reads.
                new KeyValuePair<string, object>("Stamina.SaveSamples", null),
            });
            Changed?.Invoke();
        }
    }

    /// <summary>How many samples each reader keeps, on top of the size cap already in place.</summary>
    public static int SampleLimit => Math.Clamp(
        Config.Get(SampleLimitKey, DefaultSampleLimit), MinSampleLimit, MaxSampleLimit);

    /// <summary>
    /// What the samples folder may take up, so a switch left on for days cannot fill the disk.
    /// </summary>
    public static long SampleBytes => Math.Clamp(
        Config.Get(SampleMegabytesKey, DefaultSampleMegabytes),
        MinSampleMegabytes, MaxSampleMegabytes) * 1024L * 1024L;
}
