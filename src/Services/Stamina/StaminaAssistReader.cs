using System.Drawing;
using System.IO;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Games;
using OpenCvSharp;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// A read of the stamina number a game has on screen, for the assist engine.
///
/// It holds the measured <see cref="StaminaScreenReader"/>, hands it the pictures of the screen the
/// engine has taken, and restates what it said as an <see cref="AssistReading"/>: a refusal as
/// <see cref="AssistRefusal"/>, the other outcomes told apart by <see cref="AssistOutcome"/>, and a
/// successful read as the number and its text.
/// </summary>
public sealed class StaminaAssistReader : IAssistReader, IDisposable
{
    private readonly GameManifest _game;
    private readonly GameStaminaScreen _spec;
    private readonly StaminaScreenReader _reader;
    private readonly StaminaSampleSaver? _saver;
    private readonly Func<bool> _saveSamples;
    private readonly ThrottledLogger _saveLog = new(TimeSpan.FromMinutes(10));

    /// <summary>
    /// A reader over one game's measured placement. The saver keeps sample pictures for diagnostics;
    /// <paramref name="saveSamples"/> asks whether that is on, read on every look, because a setting
    /// is allowed to change while a reader keeps running.
    /// </summary>
    public StaminaAssistReader(
        GameManifest game,
        string id,
        StaminaScreenReader reader,
        StaminaSampleSaver? saver,
        Func<bool>? saveSamples)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        // A game without a measured stamina screen cannot make a reader, so construction fails
        // here rather than on the first look.
        _spec = game.Desktop?.StaminaScreen
            ?? throw new ArgumentException("The game has no measured stamina screen.", nameof(game));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        Id = id;
        _saver = saver;
        // With no setting given, samples are never saved.
        _saveSamples = saveSamples ?? (() => false);
    }

    /// <summary>
    /// A reader for the game, saving samples as the stamina settings say. Null when the game has no
    /// measured stamina screen.
    /// </summary>
    public static StaminaAssistReader? ForGame(GameManifest game, string id)
    {
        // A game with no measured screen gives no reader and so no assist reader, leaving the
        // engine without a stamina look.
        var reader = StaminaScreenReader.ForGame(game);
        return reader is null
            ? null
            : new StaminaAssistReader(
                game, id, reader,
                new StaminaSampleSaver(game.GameId, StaminaSettings.SampleLimit),
                () => StaminaSettings.SaveSamples);
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public string LogName => "Stamina reader";

    /// <inheritdoc />
    public string? Screen => null;

    /// <summary>The seconds between two looks, as measured for the game's stamina screen.</summary>
    public int PeriodSeconds => _spec.SampleSeconds;

    /// <summary>True: the program's own windows are blacked out of the pictures this reader gets.</summary>
    public bool BlacksOutOwnWindows => true;

    /// <inheritdoc />
    public Rectangle Area(Rectangle client, bool fixedPlacesAllowed)
        => StaminaLocator.SearchArea(client, _spec);

    /// <inheritdoc />
    public AssistReading Look(AssistPixels pixels, System.Drawing.Size client, DateTimeOffset capturedAt, AssistLineReader? read)
    {
        // The picture is disposed when the look ends, after both the read and any save have used
        // it.
        using var image = pixels.AsMat();
        // The line reader may be null; the read then reports nothing recognised, with an empty
        // text and a zero score.
        var sample = _reader.Read(image, client, (line, out text, out score) =>
        {
            // The out values are set first, so they are defined even when the delegate is null and
            // the read is skipped.
            text = null;
            score = 0f;
            return read is not null && read(line, out text, out score);
        });

        // One line a look, and none while the number is not on screen.
        if (Logger.IsDebugEnabled && sample.Outcome != StaminaSampleOutcome.NoIcon)
            Logger.Log.Debug($"Stamina look: {sample.Outcome}, icon {sample.IconScore:0.00}, text {sample.TextScore:0.00}"
                + (sample.KnownPlace ? " (known place)" : "") + (sample.Reused ? " (unchanged picture)" : ""));

        // Sample pictures are saved only while the diagnostic setting is on.
        if (_saver is not null && _saveSamples())
        {
            // Saving samples is only for diagnostics, so a file failure never loses the reading.
            try
            {
                // The picture saved is the same one the read used, so a saved sample matches the
                // outcome logged for it.
                _saver.Save(image, sample, capturedAt);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // At most one warning per ten minutes for this key, so a full disk does not fill
                // the log every few seconds.
                if (_saveLog.ShouldLog("save", out _))
                    Logger.Log.Warn("Stamina reader: a sample picture was not saved: " + ex.Message);
            }
        }

        // Only a successful read carries a number and text; every other outcome carries the
        // capture time alone.
        return sample.Outcome switch
        {
            StaminaSampleOutcome.Read => new AssistReading(
                _game.GameId, Id, AssistOutcome.Read, AssistRefusal.None,
                sample.Value, sample.Text, capturedAt),

            // The recognition engine was busy: nothing was read this time.
            StaminaSampleOutcome.ReaderBusy => AssistReading.Nothing(
                _game.GameId, Id, AssistOutcome.Busy, capturedAt),

            StaminaSampleOutcome.Refused => AssistReading.Nothing(
                _game.GameId, Id, AssistOutcome.Refused, capturedAt, AssistRefusal.NotTheShape),

            // The number was not on screen.
            _ => AssistReading.Nothing(_game.GameId, Id, AssistOutcome.NotShown, capturedAt),
        };
    }

    /// <inheritdoc />
    public void Dispose() => _reader.Dispose();
}
