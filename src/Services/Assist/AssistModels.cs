using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Assist
{
    /// <summary>
    /// One reader's row on the Assist card: its id, its title, its sentence, and whether the reader is on.
    /// </summary>
    public sealed record AssistReaderRow(string ReaderId, string Title, string Sentence, bool On);

    /// <summary>
    /// The Assist card's two lists as pure data: one row per reader the game declares, and one line per stored reading.
    /// </summary>
    /// <remarks>
    /// Rows are ordered by reader id. A game that declares no readers gets <see cref="NothingToRead"/> instead of a list of rows.
    /// </remarks>
    public sealed class AssistCardModel
    {
        public IReadOnlyList<AssistReaderRow> Readers { get; private set; } = Array.Empty<AssistReaderRow>();
        public IReadOnlyList<string> ReadLines { get; private set; } = Array.Empty<string>();
        /// <summary>Set when the game declares no readers.</summary>
        public string? NothingToRead { get; private set; }
        public bool HasReadings => ReadLines.Count > 0;

        /// <summary>Builds the card.</summary>
        /// <param name="l">Looks up a localized string by key, with a fallback.</param>
        public static AssistCardModel Build(GI_Subtitles.Services.Games.GameManifest game, Func<string, bool> isOn, IReadOnlyList<AssistStoredReading> stored, Func<string, string, string> l, System.Globalization.CultureInfo culture)
        {
            var model = new AssistCardModel();
            var readers = game?.Desktop?.Assist?.Readers;
            // An empty reader map is treated the same as none, giving NothingToRead.
            var any = readers != null && readers.Count > 0;
            // Stored readings are listed even when the game declares no readers; a reading whose
            // reader is not declared shows its raw id.
            model.ReadLines = (stored ?? Array.Empty<AssistStoredReading>())
                .Select(r =>
                {
                    var label = any && readers!.ContainsKey(r.ReaderId) ? Label(game!, r.ReaderId, l, culture) : r.ReaderId;
                    return string.Format(culture, l("Assist_Read_Line", "{0}: {1}, read {2}"), label, r.Value, r.SeenUtc.ToLocalTime().ToString("g", culture));
                }).ToList();
            if (!any)
            {
                // A null game yields an empty name here rather than throwing.
                model.NothingToRead = string.Format(culture, l("Assist_None", "There is nothing to read in {0} yet."), game?.Name ?? "");
                return model;
            }

            // Ordinal order keeps the rows in the same order on every culture.
            model.Readers = readers!.Keys.OrderBy(id => id, StringComparer.Ordinal).Select(id => new AssistReaderRow(
                id,
                Title(game!, id, l, culture),
                Sentence(game!, id, l, culture),
                isOn(id))).ToList();
            return model;
        }

        /// <remarks>The stamina title names the game's own word for stamina.</remarks>
        private static string Title(GI_Subtitles.Services.Games.GameManifest game, string id, Func<string, string, string> l, System.Globalization.CultureInfo culture)
            => id == "stamina" && game.Stamina != null ? string.Format(culture, l("Assist_Reader_stamina_Title", "{0} timer"), game.Stamina.Name) : l("Assist_Reader_" + id + "_Title", id);

        private static string Sentence(GI_Subtitles.Services.Games.GameManifest game, string id, Func<string, string, string> l, System.Globalization.CultureInfo culture)
            => id == "stamina" && game.Stamina != null
                ? string.Format(culture, l("Assist_Reader_stamina_Body", "Reads the {0} number beside its icon at the top of the game screen (like 121/{1}) and keeps a timer for you. Nothing else is read there."), game.Stamina.Name, game.Stamina.Max)
                : l("Assist_Reader_" + id + "_Body", "");

        /// <remarks>For stamina the game's own word alone; for any other reader its title.</remarks>
        private static string Label(GI_Subtitles.Services.Games.GameManifest game, string id, Func<string, string, string> l, System.Globalization.CultureInfo culture)
            => id == "stamina" && game.Stamina != null ? game.Stamina.Name : Title(game, id, l, culture);
    }
}
