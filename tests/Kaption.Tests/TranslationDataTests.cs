/*
 * Resolves OCR'd text against a small Genshin pack. Pack copies the Data/ files into the game's
 * data folder once, then loads English and Polish lines keyed by id, a matcher between them and
 * the dialogue graph. SubtitleResolver walks a conversation across calls, and SubtitleComposer
 * turns a resolution or a prediction into what is shown, with TranslationLayers applied on top.
 * AnswerMatcher ties answer rows to options through the graph or the pack, and OptimizedMatcher
 * handles normalization, closeness and ambiguity. A resolver moves the graph's active position, so
 * tests that need a fresh conversation load a new graph.
 */
using System.Drawing;
using GI_Subtitles.Services.Answers;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Translation;

namespace Kaption.Tests;

/// <summary>The small Genshin text, translation and graph from Data/, put in the game's folder once.</summary>
internal static class Pack
{
    /// <summary>
    /// Used both as the game-data folder name and as the game passed to resolvers and sessions.
    /// </summary>
    public const string Game = "Genshin";
    /// <summary>
    /// Line id (such as "101") to that line's English or Polish text.
    /// </summary>
    public static readonly Dictionary<string, string> En, Pl;
    public static readonly OptimizedMatcher Matcher;

    /// <summary>
    /// A static constructor, so the copy and load run once per test process. Copy overwrites, so
    /// the files in Data/ always replace the folder's older ones.
    /// </summary>
    static Pack()
    {
        var dir = GI_Subtitles.Services.Data.GameDataPaths.GameDir(Game);
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        En = GameText.Read(GameText.TextFile(Game, "en"));
        Pl = GameText.Read(GameText.TextFile(Game, "pl"));
        Matcher = new OptimizedMatcher(En, Pl);
    }

    /// <summary>
    /// Loads a new graph on each call because resolving moves its active position.
    /// </summary>
    public static GameDialogueContext Graph() => GameDialogueContext.Load(GameText.GraphFile(Game), En)!;
}

public class SubtitleResolverTests
{
    [Fact]
    public void An_OCR_line_with_or_without_its_speaker_resolves_along_the_conversation()
    {
        var graph = Pack.Graph();
        var resolver = new SubtitleResolver(Pack.Game, Pack.Matcher, graph, Pack.Pl);

        // Digits stand in for lookalike letters (1 for l, 0 for o), yet the line resolves to 101.
        // The graph supplies Paimon as the speaker although none was read.
        var first = resolver.Resolve("We shou1d head to the city bef0re nightfa11.");
        Assert.Equal((Pack.En["101"], Pack.Pl["101"], "Paimon"), (first.Key, first.Content, first.Header));
        // The first line of a conversation does not advance a chain.
        Assert.False(first.ChainAdvanced);

        // Nothing on screen yet: the line the conversation leads to is offered.
        Assert.True(resolver.TryPredictNext(out var en, out var tr));
        // With nothing resolved (default) and only a prediction, the composed line is the
        // predicted 102 and is flagged as a prediction.
        var shown = SubtitleComposer.Compose(default, false, SubtitleComposer.Prediction(null, en, tr), null, null);
        Assert.True(shown.IsPrediction);
        Assert.Equal(Pack.Pl["102"], shown.Content);

        var second = resolver.Resolve("Who are y0u, and what brings you here?", "Guard");
        Assert.Equal((Pack.En["102"], Pack.Pl["102"], "Guard"), (second.Key, second.Content, second.Header));
        // 102 follows 101 in the graph, so this resolution advances the chain.
        Assert.True(second.ChainAdvanced);

        // The speaker's row read with the line is split off when the whole text matches nothing.
        var fresh = new SubtitleResolver(Pack.Game, Pack.Matcher, Pack.Graph(), Pack.Pl);
        var split = fresh.Resolve("Paimon\nThank you.");
        // "Thank you." alone has two translations in the pack. The split-off speaker picks
        // Paimon's line, 107.
        Assert.Equal((ResolutionSource.MatcherHeaderSeparated, Pack.Pl["107"]), (split.Source, split.Content));
    }

    [Fact]
    public void A_line_that_is_not_dialogue_resolves_as_such()
    {
        var resolver = new SubtitleResolver(Pack.Game, Pack.Matcher, Pack.Graph(), Pack.Pl);
        // A place name and a title-plus-objective block are recognised as not dialogue, yield no
        // content, and still count as a pack hit for session evidence.
        foreach (var text in new[] { "Adventurers' Guild", "A Long Road\nReach the city." })
        {
            var r = resolver.Resolve(text);
            Assert.Equal(ResolutionSource.NotDialogue, r.Source);
            Assert.False(r.HasContent);
            Assert.Equal(ReadOutcome.PackHit, SessionEvidence.Classify(text, "", r, false));
        }
        var unknown = resolver.Resolve("Nobody wrote this line.");
        Assert.Null(unknown.Key);
        // Text the pack lacks resolves with no key and counts as Unmatched.
        Assert.Equal(ReadOutcome.Unmatched, SessionEvidence.Classify("Nobody wrote this line.", "Guard", unknown, false));
        // A status readout is classed Ignored rather than Unmatched.
        Assert.Equal(ReadOutcome.Ignored, SessionEvidence.Classify("HP 100/100", "Guard", resolver.Resolve("HP 100/100"), false));
    }

    [Fact]
    public void A_user_fix_beats_a_community_entry_which_beats_the_pack()
    {
        // The override and community files are stored under the test data root.
        var dir = Path.Combine(TestData.Root, "layers");
        var layers = new TranslationLayers(Pack.Game, "genshin", "pl", Path.Combine(dir, "overrides.pl.json"), Path.Combine(dir, "community.pl.json"));
        // The community page supplies 101 and 102, and the user fix below covers only 101, so each
        // line shows a different layer.
        layers.ApplyOverlay(new CommunityOverlayPage(new[]
        {
            new CommunityEntry(Pack.En["101"], "Wspólne 101", "2025-01-01T00:00:00Z"),
            new CommunityEntry(Pack.En["102"], "Wspólne 102", "2025-01-01T00:00:00Z"),
        }, null!, false));
        layers.SaveUserFix(new UserFix(Pack.En["101"], "Moje 101", "", "", "", DateTimeOffset.UtcNow));

        var resolver = new SubtitleResolver(Pack.Game, Pack.Matcher, Pack.Graph(), Pack.Pl);
        // The true argument together with the layers makes Compose apply the overrides over the
        // pack's translation.
        string Shown(string text) => SubtitleComposer.Compose(resolver.Resolve(text), true, null, layers, null).Content;
        Assert.Equal("Moje 101", Shown("We should head to the city before nightfall."));
        Assert.Equal("Wspólne 102", Shown("Who are you, and what brings you here?"));
        // With no fix and no community entry, the pack's own translation shows.
        Assert.Equal(Pack.Pl["103"], Shown("I'm just a traveler passing through."));
    }
}

public class AnswerMatcherTests
{
    /// <summary>
    /// Rows are 30 px high and 40 px apart. A null text is allowed through t! so that a row can be
    /// left unread.
    /// </summary>
    private static AnswerRowSet Rows(params string?[] texts) =>
        new(texts.Select((t, i) => new AnswerRow(new Rectangle(0, i * 40, 300, 30), t!)).ToList(), false);

    [Fact]
    public void A_row_matches_its_option_through_the_graph_the_option_lines_or_a_unique_pack_hit()
    {
        var graph = Pack.Graph();
        // Resolving Guard's question puts the graph's active node on it, so the next call lists
        // the player's possible answers.
        new SubtitleResolver(Pack.Game, Pack.Matcher, graph, Pack.Pl).Resolve("Who are you, and what brings you here?");
        var options = graph.OptionsAfterActive(new[] { "player" }, Pack.Pl);

        var byGraph = new AnswerMatcher(graph, new[] { "player" }, Pack.Pl, Pack.Matcher)
            .MatchAll(Rows("I'm just a trave1er passing thr0ugh.", "Thank you.", null), options);
        // The OCR'd first row matches the graph option with key "n:3" and gets 103.
        Assert.Equal((AnswerTier.Graph, "n:3", Pack.Pl["103"]), (byGraph[0].Tier, byGraph[0].Key, byGraph[0].Translation));
        // Not an answer here, but the player's line elsewhere; the same words spoken by Paimon are not an option.
        Assert.Equal((AnswerTier.OptionExact, Pack.Pl["106"]), (byGraph[1].Tier, byGraph[1].Translation));
        Assert.Null(byGraph[2].Key);

        // With no player speakers and no options, only a unique exact pack hit can match.
        var byPack = new AnswerMatcher(graph, Array.Empty<string>(), Pack.Pl, Pack.Matcher)
            .MatchAll(Rows("Adventurers' Guild", "Thank you."), null);
        // "Adventurers' Guild" has one translation, 108.
        Assert.Equal((AnswerTier.PackExact, Pack.Pl["108"]), (byPack[0].Tier, byPack[0].Translation));
        Assert.Null(byPack[1].Key); // two translations: not unique
    }

    [Fact]
    public void A_graph_option_must_stand_clear_of_the_next_closest_and_short_ones_match_exactly()
    {
        // No pack matcher, so only the given options can match.
        var matcher = new AnswerMatcher(Pack.Graph(), new[] { "player" }, Pack.Pl, null);
        // Each candidate carries its id, its text, the text normalized with punctuation dropped,
        // and a translation of "t" + id.
        AnswerCandidate Line(long id, string en) => new(id, en, OptimizedMatcher.NormalizeInput(en, true), "t" + id);
        var options = new[] { Line(1, "Let me see the map."), Line(2, "Let me see the cap."), Line(3, "Yes") };

        // "rnap" reads close to both "map" and "cap", and the test's name requires a clear lead
        // over the next closest, so no key is given.
        Assert.Null(matcher.Match("Let me see the rnap.", options).Key);
        // A short option matches only exactly: "Yas" is not close enough to "Yes", but "yes"
        // differs only in case, which normalization removes.
        Assert.Null(matcher.Match("Yas", options).Key);
        Assert.Equal("n:3", matcher.Match("yes", options).Key);
        // Two rows claiming one option keep neither.
        Assert.All(matcher.MatchAll(Rows("Let me see the map.", "Let me see the map!"), options), m => Assert.Null(m.Key));
    }
}

public class OptimizedMatcherTests
{
    /// <summary>
    /// Keys are the line's index as a string, and each English line maps to the translation at the
    /// same index.
    /// </summary>
    private static OptimizedMatcher Of(params (string En, string Tr)[] lines) => new(
        lines.Select((l, i) => (i, l.En)).ToDictionary(p => p.i.ToString(), p => p.En),
        lines.Select((l, i) => (i, l.Tr)).ToDictionary(p => p.i.ToString(), p => p.Tr));

    [Fact]
    public void Normalization_drops_the_packs_marks_case_spacing_and_with_the_flag_punctuation()
    {
        // Normalization lowercases and removes spaces. It keeps the text of the first {M#…}
        // variant and drops the {F#…} one, and it drops the literal "\n". Punctuation stays when
        // the flag is false.
        Assert.Equal("hesaid\"goodbye!\"", OptimizedMatcher.NormalizeInput("{M#He}{F#She} said\\n\"Good  Bye!\"", false));
        // Colour tags are stripped, and with the flag true punctuation is dropped too.
        Assert.Equal("theguildopens", OptimizedMatcher.NormalizeInput("<color=#FFD780FF>The Guild</color> opens.", true));

        var m = Of(("<color=#FF0000FF>Beware</color> the dark.", "Strzeż się ciemności."));
        Assert.Equal("Strzeż się ciemności.", m.FindClosestMatch("beware THE dark", out var key, out _, out _));
        // The key returned is the pack's English line with its tags, not the index.
        Assert.Equal("<color=#FF0000FF>Beware</color> the dark.", key);
        // Surface comparison ignores runs of spaces and line breaks but not punctuation.
        Assert.True(OptimizedMatcher.SameSurfaceText("Beware  the\ndark.", "Beware the dark."));
        Assert.False(OptimizedMatcher.SameSurfaceText("Beware the dark!", "Beware the dark."));
    }

    [Fact]
    public void Lines_tied_on_different_translations_are_ambiguous()
    {
        var m = Of(("Thank you.", "Dziękuję."), ("Thank you!", "Dzięki!"), ("The bridge is out north of the mill.", "Most na północ od młyna runął."),
            ("The bridge is out south of the mill.", "Most na południe od młyna runął."), ("Fine.", "Dobrze."), ("Fine!", "Dobrze."));

        // Both "Thank you." and "Thank you!" normalize to "thank you" and carry different
        // translations, so the match is ambiguous and returns null.
        Assert.Null(m.FindClosestMatch("thank you", out _, out _, out var ambiguous));
        Assert.True(ambiguous);
        Assert.False(m.TryGetNormalizedUnique("Thank you", out _, out _));
        // "Fine." and "Fine!" share the translation "Dobrze.", so the tie still gives a unique
        // result.
        Assert.True(m.TryGetNormalizedUnique("fine", out var norm, out var tr));
        Assert.Equal(("fine", "Dobrze."), (norm, tr));

        // A line still being typed out: shared by two lines it is ambiguous, by one it is partial.
        Assert.Null(m.FindClosestMatch("The bridge is out", out _, out _, out ambiguous));
        Assert.True(ambiguous);
        // The typed-so-far text is a prefix of only the north line, so that line matches and is
        // flagged partial.
        Assert.Equal("Most na północ od młyna runął.", m.FindClosestMatch("The bridge is out north", out _, out var partial, out ambiguous));
        Assert.True(partial);
        Assert.False(ambiguous);
    }

    [Fact]
    public void OCR_lookalikes_cost_less_and_only_lines_within_tolerance_match()
    {
        // Reading 1 for l costs 0.3, while an unrelated substitution (x for l) costs a full 1.
        Assert.Equal(0.3f, OcrWeightedDistance.Calculate("he1lo", "hello", 5), 3);
        Assert.Equal(1f, OcrWeightedDistance.Calculate("hexlo", "hello", 5), 3);
        // With a limit of 2, the reversed string reports more than the limit.
        Assert.True(OcrWeightedDistance.Calculate("abcdefgh", "hgfedcba", 2) > 2);

        var m = Of(("Where did the merchant go?", "Dokąd poszedł kupiec?"), ("Run!", "Uciekaj!"));
        // Several lookalikes in a long line (3 for e, rn for m, 0 for o) still stay within
        // tolerance.
        Assert.Equal("Dokąd poszedł kupiec?", m.FindClosestMatch("Wh3re did the rnerchant g0?", out _, out _, out _));
        // A different sentence of similar length is too far from any line to match.
        Assert.Null(m.FindClosestMatch("Where is the old market now?", out _, out _, out _));
        Assert.Null(m.FindClosestMatch("Rum!", out _, out _, out _)); // short: exact only
    }
}
