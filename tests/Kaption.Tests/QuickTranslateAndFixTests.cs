/*
 * Tests quick translate, which orders OCR word boxes into lines and matches them against the pack.
 * It also covers the character detector, the rules a suggested fix must pass, and saving a user
 * fix with its queued suggestion across reloads. The last test checks the tracker of the last
 * shown line.
 */
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.QuickTranslate;
using GI_Subtitles.Services.Security;
using GI_Subtitles.Services.Network;

namespace Kaption.Tests;

/// <summary>
/// Quick translate's reading and character pick, and the save path of "fix this line". SuggestFixWindow's
/// Decide and Problem live on the WPF window, which doesn't load here: their rules are tested in SuggestionRules.
/// </summary>
[Collection("config")]
public class QuickTranslateAndFixTests
{
    [Fact]
    public void Quick_translate_orders_the_boxes_into_lines_and_translates_each_leaving_unmatched_text_muted()
    {
        // Word boxes as OCR gives them, out of order; a wrapped line, a menu caption with markup in the pack, and noise.
        var lines = QuickTranslateSegmenter.OrderLines([
            ("before nightfall.", 52, 10, 20), ("We should head to", 20, 10, 20), ("the city", 22, 200, 20),
            ("Adventurers' Guild", 90, 10, 20), ("x12 Sunsettia", 130, 10, 20)]);
        // Boxes with second values 20 and 22 join one line, ordered by their third value; 52, 90
        // and 130 start new lines.
        Assert.Equal(["We should head to the city", "before nightfall.", "Adventurers' Guild", "x12 Sunsettia"], lines);

        var segments = QuickTranslateSegmenter.Segment(lines, QuickTranslateSegmenter.ProbeWith(Pack.Matcher));

        Assert.Equal([(true, Pack.Pl["101"]), (true, Pack.Pl["108"]), (false, "")],
            segments.Select(s => (s.IsMatched, s.Translation)));
        // A merged segment keeps its source lines joined by a newline.
        Assert.Equal("We should head to the city\nbefore nightfall.", segments[0].Source);
        Assert.Equal("x12 Sunsettia", segments[2].Source);
    }

    [Fact]
    public void The_character_is_the_one_whose_skill_the_text_names_and_a_bare_name_is_not_enough()
    {
        // The catalogue is loaded for one game from the characters file copied to the test output.
        using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "characters", "characters.json"));
        var detector = new CharacterDetector(CharacterCatalog.Load(file, "StarRail"));

        // A skill name picks the character even when slightly misspelt, while a bare name with a
        // level picks no one.
        Assert.Equal("Aria", detector.Detect(["Ultimate", "Winter Hymn", "Freezes all foes."])?.Name);
        Assert.Equal("Aria", detector.Detect(["Wintor Hymn"])?.Name);
        Assert.Null(detector.Detect(["Bram", "Level 80"]));
    }

    [Fact]
    public void A_fix_breaking_the_line_s_rules_is_refused_with_its_problem()
    {
        // Whitespace counts as empty, and 60 letters is too long for a five-letter source.
        Assert.Equal(SuggestionProblem.Empty, SuggestionRules.Check("Hello", " \t", out _));
        Assert.Equal(SuggestionProblem.TooLong, SuggestionRules.Check("Hello", new string('a', 60), out _));
        // The out value reports what failed: the markup the fix lacks, the number of line breaks,
        // or the extra markup found.
        Assert.Equal((SuggestionProblem.Markup, "</color> <color=#FFD780FF>"),
            (SuggestionRules.Check(Pack.En["108"], "Gildia Poszukiwaczy", out var markup), markup));
        Assert.Equal((SuggestionProblem.LineBreaks, "1"), (SuggestionRules.Check("One\nTwo", "Jeden dwa", out var breaks), breaks));
        Assert.Equal((SuggestionProblem.ExtraMarkup, "12[i]"), (SuggestionRules.Check("Hello", "Cześć 12[i]", out var extra), extra));
        // What saving compares: markup the English lacks is cleaned away, and spacing alone is no new fix.
        Assert.Equal("Cześć", SuggestionRules.Clean("Hello", "<b>Cześć</b> "));
        // Runs of spaces and a trailing newline do not make a proposal different.
        Assert.True(SuggestionRules.SameProposal("Cześć  wam\n", "Cześć wam"));
    }

    [Fact]
    public void A_saved_fix_resolves_over_the_pack_after_a_reload_and_its_suggestion_waits_until_reverted()
    {
        // A fresh folder per run under the test data root, so saved fixes and the queue start
        // empty.
        var dir = Path.Combine(TestData.Root, "fix-" + Guid.NewGuid().ToString("N"));
        // New layers and queues are built over the same files, so each fresh instance reads back
        // what was saved.
        TranslationLayers Layers() => new("Genshin", "genshin", "pl", Path.Combine(dir, "overrides.pl.json"), Path.Combine(dir, "community.pl.json"));
        SuggestionQueue Queue() => new(Path.Combine(dir, "community-queue.json"));
        var licence = new LicenseService();
        // With retries off, the submitted suggestion stays in the queue file, where it is read
        // back below.
        var submitter = new SuggestionSubmitter(Queue(),
            new ApiSuggestionSender(new BelvarexApiClient(), () => licence.CurrentActivation?.DeviceSessionJwt), scheduleRetries: false);
        string en = Pack.En["106"], fix = "Dzięki wielkie.";
        var layers = Layers();

        layers.SaveUserFix(new UserFix(en, fix, Pack.Pl["106"], "Paimon", "", DateTimeOffset.UtcNow));
        Assert.True(SuggestionRules.CanSuggest(layers.WireGame, layers.Lang, en));
        submitter.Submit(new PendingSuggestion { Game = layers.WireGame, Lang = layers.Lang, EnText = en, CurrentText = Pack.Pl["106"], SuggestedText = fix });

        var reloaded = Layers();
        reloaded.EnsureLoaded();
        // Resolve prefers the user's fix, while ResolveShared skips it and returns the pack text.
        Assert.Equal((fix, Pack.Pl["106"]), (reloaded.Resolve(en, Pack.Pl["106"]), reloaded.ResolveShared(en, Pack.Pl["106"])));
        Assert.Equal((en, fix), Queue().Items.Select(i => (i.EnText, i.SuggestedText)).Single());

        // Removing the fix and withdrawing the suggestion bring back the pack text after a reload
        // and empty the queue.
        Assert.True(reloaded.RemoveUserFix(en));
        submitter.Withdraw(layers.WireGame, layers.Lang, en);
        var again = Layers();
        again.EnsureLoaded();
        Assert.Equal(Pack.Pl["106"], again.Resolve(en, Pack.Pl["106"]));
        Assert.Empty(Queue().Items);
    }

    [Fact]
    public void Only_a_newer_line_moves_the_last_shown_time_that_closes_an_untouched_fix_window()
    {
        // Repeating the same English keeps the first time but takes the newer Polish, and a null
        // speaker keeps the earlier one; a different line moves the time and records the previous
        // English.
        var shown = new LastShownLineTracker();
        var t0 = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        shown.Record("Genshin", "pl", "Hello", "Cześć", "Cześć", "Paimon", t0);
        shown.Record("Genshin", "pl", "Hello", "Hej", "Cześć", null, t0.AddSeconds(5));
        shown.TryGet(out var repeat);
        shown.Record("Genshin", "pl", "Bye", "Pa", "Pa", null, t0.AddSeconds(9));
        shown.TryGet(out var newer);

        Assert.Equal((t0, "Hej", "Paimon"), (repeat.At, repeat.Pl, repeat.Speaker));
        Assert.Equal((t0.AddSeconds(9), "Hello"), (newer.At, newer.PrevEn));
    }
}
