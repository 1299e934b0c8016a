/*
 * Turns a GuessOvertake into a GuessNotice. It resolves the board's display name through the game
 * registry and picks a public name for the player just above. It fills title and body templates
 * obtained by calling L with a key and an English default, then clips both to the DayNoticeBuilder
 * limits. A malformed returned template falls back to the built-in English one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Notices;

namespace GI_Subtitles.Services.Guess;

public sealed record GuessNotice(string Title, string Body, string Board);

public static class GuessNoticeText
{
    public static string? GuessNameOf(string board)
    {
        var game = Games.GameRegistry.Current.FindByWireId(board);
        if (game is null)
            return null;
        // Prefers the site guess name, then the short name, then the full name; a board the
        // registry does not know yields null, and Build then shows the raw board id.
        return !string.IsNullOrWhiteSpace(game.Site?.GuessName) ? game.Site.GuessName : (string.IsNullOrWhiteSpace(game.ShortName) ? game.Name : game.ShortName);
    }

    public static IReadOnlyList<string> AllGuessNames()
    {
        return Games.GameRegistry.Current.Listed.Where(m => !string.IsNullOrWhiteSpace(m.Site?.GuessName)).Select(m => m.Site!.GuessName!).ToList();
    }

    public static string JoinNames(IReadOnlyList<string> names, string and)
    {
        if (names is null || names.Count == 0)
            return string.Empty;
        if (names.Count == 1)
            return names[0];
        // For ["A","B","C"] with " and ", this gives "A, B and C"; the separator must carry its
        // own spaces.
        return string.Join(", ", names.Take(names.Count - 1)) + and + names[^1];
    }

    public static string? PublicName(GuessNeighbour? n, Func<string, string, string> L)
    {
        // Hidden neighbours, and those with neither name nor tag, get null, so Build uses the body
        // without the "just ahead" sentence.
        if (n is null || n.Hidden)
            return null;
        if (!string.IsNullOrWhiteSpace(n.Name))
            return n.Name.Trim();
        if (!string.IsNullOrWhiteSpace(n.Tag))
            return Format(L("GuessNotify_Pseudonym_Format", "Player {0}"), "Player {0}", n.Tag.Trim());
        return null;
    }

    public static GuessNotice? Build(GuessOvertake? o, Func<string, string, string> L)
    {
        if (o is null)
            return null;
        var board = !o.IsGlobal ? GuessNameOf(o.Board) ?? o.Board : L("GuessNotify_Board_Global", "overall");
        var title = o.IsGlobal ? L("GuessNotify_Title_Global", "Someone passed you in the overall ranking") : Format(L("GuessNotify_Title", "Someone passed you in {0}"), "Someone passed you in {0}", board);
        var who = PublicName(o.Above, L);
        // Placeholders are {0} board, {1} new rank, {2} old rank and {3} name; To 7 and From 4
        // read "now #7 … down from #4".
        var body = who is not null ? Format(L("GuessNotify_Body_Format", "You're now #{1} on this month's {0} board, down from #{2}. Just ahead of you: {3}."), "You're now #{1} on this month's {0} board, down from #{2}. Just ahead of you: {3}.", board, o.To, o.From, who) : Format(L("GuessNotify_Body_NoName_Format", "You're now #{1} on this month's {0} board, down from #{2}."), "You're now #{1} on this month's {0} board, down from #{2}.", board, o.To, o.From);
        return new GuessNotice(Clip(title, DayNoticeBuilder.MaxTitle), Clip(body, DayNoticeBuilder.MaxBody), o.Board);
    }

    private static string Format(string format, string fallback, params object[] args)
    {
        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, fallback, args);
        }
    }

    /// <summary>
    /// Keeps max−1 characters plus an ellipsis, so the result is exactly max long; with max 5,
    /// "abcdefg" becomes "abcd…".
    /// </summary>
    private static string Clip(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;
}
