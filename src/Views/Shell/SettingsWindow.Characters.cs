using System.Windows;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Cards;
using GI_Subtitles.Services.Translation;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// The settings window as the Characters page's host: the pack the overlay's translation loop
/// loaded, the chosen game, and the build card.
/// </summary>
public partial class SettingsWindow : ICharacterPageHost
{
    private static MainWindow? Overlay => Application.Current?.MainWindow as MainWindow;

    /// <summary>Null until the overlay has loaded the pack; the page then lists untranslated.</summary>
    public OptimizedMatcher CharacterPack => Overlay?.Matcher!;

    public bool IsCharacterPackReady => Overlay?.Matcher != null;

    public string CharacterGame => Config.Get<string>("Game", "Genshin") ?? "Genshin";

    /// <summary>
    /// Opens the build-card page for the stored UID, else one read off the game, else without a
    /// UID; the note says which, or why there is none.
    /// </summary>
    public async Task OpenBuildCardAsync(Action<string> note)
    {
        var game = CharacterGame;
        // The engine belongs to the overlay's loop; without one the read answers NoReader.
        var engine = Overlay?.OcrEngine;
        var target = await BuildCardEntry.ResolveAsync(game, UiLanguage.Current, () =>
        {
            note((string)FindResource("Char_Card_Reading"));
            return Task.Run(() => UidReader.ReadFromGame(game, engine));
        });
        OpenInBrowser(target.Url);
        note(target.Source switch
        {
            UidSource.Stored => string.Format((string)FindResource("Char_Card_Stored"), target.Uid),
            UidSource.Screen => string.Format((string)FindResource("Char_Card_Screen"), target.Uid),
            _ => (string)FindResource(target.ReadOutcome switch
            {
                null => "Char_Card_NoCard",
                UidReadOutcome.TimedOut => "Char_Card_TimedOut",
                UidReadOutcome.NoGameWindow => "Char_Card_NoWindow",
                UidReadOutcome.NoReader => "Char_Card_NoReader",
                _ when UidReader.ShowsUidOnlyInMenus(game) => "Char_Card_InMenus",
                _ => "Char_Card_NotFound",
            }),
        });
    }
}
