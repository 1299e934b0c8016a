using System.Globalization;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Services.Today;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// What becomes of each reading <see cref="AssistWatch.Read"/> hands back: a stamina reading goes
/// through the game's <see cref="StaminaTracker"/> into <see cref="StaminaSettings"/>, and every
/// reading is stored under the game's GameId and the account's tag. Runs on the UI thread.
/// </summary>
public sealed class AssistRecorder
{
    /// <summary>Looks a candidate value may be apart and still agree: the next look, or the one after.</summary>
    public const int AgreeLooks = 2;

    private readonly AssistStore _store;
    private readonly Func<string, GameManifest?> _findGame;
    private readonly Dictionary<string, StaminaTracker> _trackers = new(StringComparer.Ordinal);

    /// <summary>Raised with the game after a stamina reading was accepted and saved.</summary>
    public event Action<GameManifest>? StaminaAccepted;

    public AssistRecorder(AssistStore store, Func<string, GameManifest?> findGame)
    {
        _store = store;
        _findGame = findGame;
        // A forgotten or deleted reading must not live on in a tracker.
        StaminaSettings.Changed += _trackers.Clear;
        store.Deleted += _ => _trackers.Clear();
    }

    public void Take(AssistReading reading)
    {
        if (_findGame(reading.GameId) is not { } game) return;
        // The stamina is saved first, so whoever the store's Changed wakes reads it already.
        if (reading.ReaderId == AssistSettings.StaminaReader) Stamina(game, reading);
        var account = _store.AccountTag(reading.GameId, TodayCardRequest.UidFor(game, FarmCardSettings.Uid));
        var screen = game.Desktop?.Assist?.Readers?.GetValueOrDefault(reading.ReaderId)?.Screen;
        _store.Record(reading.GameId, account, reading.ReaderId,
            reading.Value.ToString(CultureInfo.InvariantCulture), screen, reading.At);
    }

    private void Stamina(GameManifest game, AssistReading reading)
    {
        if (game.Stamina is not { } pool || game.Desktop?.StaminaScreen is not { } spec) return;
        if (!_trackers.TryGetValue(game.Id, out var tracker))
            _trackers[game.Id] = tracker = new StaminaTracker(pool, spec.Confirmations, spec.RefillConfirmations,
                TimeSpan.FromSeconds(spec.SampleSeconds * AgreeLooks), StaminaSettings.LoadReading(game.Id));
        switch (tracker.Offer(reading.Value, reading.At))
        {
            case StaminaVerdict.AsExpected:
                StaminaSettings.SaveSeen(game.Id, reading.At);
                break;
            case StaminaVerdict.Accepted:
                // The notice is armed only while the pool is still more than the lead from full.
                StaminaSettings.SaveAccepted(game.Id, tracker.Reading,
                    StaminaNotice.Arms(pool, tracker.Reading, StaminaSettings.NoticeLead), reading.At);
                StaminaAccepted?.Invoke(game);
                break;
        }
    }
}
