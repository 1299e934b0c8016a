/*
 * Tests the rules behind the dashboard. StartCardModel.Compute turns a set of inputs into one card
 * kind, action and notes. SpotlightRules decides which spotlight rows show and counts their
 * showings in Config. PackStatus compares version strings, DashboardFeeds reads the server's pack
 * list and release note, and OnboardingFlow gates each first-run step. Tests that read Config
 * remove their keys first, because the "config" collection shares one process-wide store with
 * other test classes.
 */
using System.Globalization;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Views.Shell;
using Kind = GI_Subtitles.Views.Shell.StartCardKind;
using Act = GI_Subtitles.Views.Shell.StartCardAction;

namespace Kaption.Tests;

/// <summary>The dashboard's start card, spotlight, packs and release note, and the first run's gates.</summary>
[Collection("config")]
public class DashboardTests
{
    /// <summary>
    /// A ready reader with a game name and nothing else set; this base case yields the Stopped card
    /// with the Start action.
    /// </summary>
    private static readonly StartCardInputs Ready = new() { Reader = ReaderState.Ready, GameName = "Genshin Impact" };

    [Fact]
    public void Each_state_the_card_tells_apart_comes_with_the_step_that_mends_it()
    {
        // Each row pairs inputs with the kind and action that Compute must pick; unset inputs keep
        // their defaults, so the final empty row shows that with nothing ready the card is
        // StartingReader.
        var cases = new (StartCardInputs Inputs, Kind Kind, Act Action)[]
        {
            (Ready, Kind.Stopped, Act.Start),
            (new() { Reader = ReaderState.Ready, WaitingForGame = true, AutoStartBlockedBy = StartGate.GameRunning }, Kind.WaitingForGame, Act.StartAnyway),
            (new() { Reader = ReaderState.Ready, AutoStartBlockedBy = StartGate.Region }, Kind.AutoStartBlocked, Act.ResolveGate),
            (new() { Translating = true }, Kind.FirstLinesPending, Act.Stop),
            (new() { Translating = true, FirstLineShown = true }, Kind.Translating, Act.Stop),
            (new() { Translating = true, SessionCheck = SessionCheckKind.FullScreen }, Kind.SessionFullScreen, Act.OpenBorderlessGuide),
            (new() { Translating = true, SessionCheck = SessionCheckKind.NoMatch }, Kind.SessionNoMatch, Act.OpenLanguageGuide),
            (new() { Translating = true, SessionCheck = SessionCheckKind.NoDialogue }, Kind.SessionNoDialogue, Act.CheckArea),
            (new() { Translating = true, DeviceLimit = true }, Kind.DeviceLimit, Act.OpenAccount),
            (new() { GameSwitchPending = true }, Kind.GameSwitchPending, Act.RestartApp),
            (new() { Offline = true }, Kind.Offline, Act.Retry),
            (new() { Downloading = true }, Kind.Downloading, Act.None),
            (new() { Reader = ReaderState.Unavailable }, Kind.ReaderUnavailable, Act.RestartApp),
            (new() { Reader = ReaderState.Failed }, Kind.ReaderFailed, Act.RetryReader),
            (new() { PackMissing = true, PackComing = true }, Kind.PackComing, Act.None),
            (new() { PackMissing = true }, Kind.PackMissing, Act.OpenPacks),
            (new() { IndexBuilding = true }, Kind.BuildingIndex, Act.None),
            (new(), Kind.StartingReader, Act.None),
        };
        foreach (var (inputs, kind, action) in cases)
        {
            var card = StartCardModel.Compute(inputs);
            Assert.Equal((kind, action), (card.Kind, card.Action));
            // SessionCheckOf must give a check other than None for exactly those kinds whose names
            // start with "Session", for example SessionNoMatch but not Translating.
            Assert.Equal(StartCardModel.SessionCheckOf(kind) != SessionCheckKind.None,
                kind.ToString().StartsWith("Session", StringComparison.Ordinal));
        }
        // Start and Stop count as gradient actions; StartAnyway does not.
        Assert.True(StartCardModel.IsGradientAction(Act.Start) && StartCardModel.IsGradientAction(Act.Stop));
        Assert.False(StartCardModel.IsGradientAction(Act.StartAnyway));
    }

    [Fact]
    public void A_known_problem_or_the_automatic_area_overrules_the_session_verdict_and_the_first_problem_wins()
    {
        // With PackMissing also set, the NoMatch verdict is overruled and the card stays at
        // FirstLinesPending with Stop instead of pointing to the language guide.
        var noMatch = StartCardModel.Compute(new() { Translating = true, SessionCheck = SessionCheckKind.NoMatch, PackMissing = true });
        Assert.Equal((Kind.FirstLinesPending, Act.Stop), (noMatch.Kind, noMatch.Action));
        // With an automatic area, NoDialogue keeps its kind but its action becomes Stop instead of
        // CheckArea.
        var automatic = StartCardModel.Compute(new() { Translating = true, SessionCheck = SessionCheckKind.NoDialogue, AreaAutomatic = true });
        Assert.Equal((Kind.SessionNoDialogue, Act.Stop), (automatic.Kind, automatic.Action));
        // The area is not offered as a second fix for NoMatch when the area is automatic, but it
        // is offered for FullScreen with the defaults.
        Assert.False(StartCardModel.OffersAreaAsSecondFix(Kind.SessionNoMatch, areaAutomatic: true));
        Assert.True(StartCardModel.OffersAreaAsSecondFix(Kind.SessionFullScreen));

        // Offline outranks Downloading when both are set.
        Assert.Equal(Kind.Offline, StartCardModel.Compute(new() { Offline = true, Downloading = true }).Kind);
        // Offline with a ready reader and a pack already on disk still gives the Stopped card,
        // adding the offline and CPU notes instead of the Offline card.
        var offlineWithPack = StartCardModel.Compute(new() { Reader = ReaderState.Ready, Offline = true, PackOnDisk = true, ReaderOnCpu = true });
        Assert.Equal((Kind.Stopped, true, true), (offlineWithPack.Kind, offlineWithPack.ShowOfflineNote, offlineWithPack.ShowCpuNote));
        // DownloadFraction is clamped, so 1.7 shows as a progress of 1.0.
        var download = StartCardModel.Compute(new() { Downloading = true, DownloadFraction = 1.7 });
        Assert.Equal((true, 1.0), (download.ShowProgress, download.Progress));
    }

    [Fact]
    public void A_region_note_stacks_under_the_card_with_its_answers_unless_the_session_check_speaks()
    {
        // An Adjusted auto-fill shows the note, flags it as adjusted and offers KeepWidened or
        // KeepExact; Mismatch offers UseGameFrame or KeepMine; Set has no answers at all.
        var widened = StartCardModel.Compute(new() { Reader = ReaderState.Ready, RegionAutoFill = RegionAutoFillNote.Adjusted });
        Assert.Equal((true, true, RegionAutoFillNote.Adjusted), (widened.ShowRegionAutoSetNote, widened.RegionAdjusted, widened.RegionNote));
        Assert.Equal((RegionNoteAction.KeepWidened, RegionNoteAction.KeepExact), StartCardModel.NoteActions(RegionAutoFillNote.Adjusted));
        Assert.Equal((RegionNoteAction.UseGameFrame, RegionNoteAction.KeepMine), StartCardModel.NoteActions(RegionAutoFillNote.Mismatch));
        Assert.Null(StartCardModel.NoteActions(RegionAutoFillNote.Set));

        // The auto-set note is hidden while a session check such as NoMatch or an area hold such
        // as TooSmall has something to say.
        Assert.False(StartCardModel.Compute(new() { Translating = true, RegionAutoFill = RegionAutoFillNote.Set, SessionCheck = SessionCheckKind.NoMatch }).ShowRegionAutoSetNote);
        Assert.False(StartCardModel.Compute(new() { Translating = true, RegionAutoFill = RegionAutoFillNote.Set, AreaHold = AreaHold.TooSmall }).ShowRegionAutoSetNote);
        // A failed auto-fill behind a region gate is reported through RegionAutoFailed, not
        // through the auto-set note.
        var failed = StartCardModel.Compute(new() { Reader = ReaderState.Ready, AutoStartBlockedBy = StartGate.Region, RegionAutoFill = RegionAutoFillNote.Failed });
        Assert.Equal((true, false), (failed.RegionAutoFailed, failed.ShowRegionAutoSetNote));
    }

    /// <summary>
    /// Spotlight inputs with both listings present and their versions given; the setup flag and the
    /// two selections vary from test to test.
    /// </summary>
    private static SpotlightInputs Live(bool setup = true, bool wuwaSelected = false, bool endfieldSelected = false) => new()
    {
        SetupCompleted = setup, WuWaPolishListed = true, WuWaGameVersion = "2.4", WuWaSelected = wuwaSelected,
        EndfieldPolishListed = true, EndfieldGameVersion = "1.3", EndfieldSelected = endfieldSelected,
    };

    [Fact]
    public void Spotlight_rows_wait_for_the_setup_show_three_times_at_most_and_leave_once_seen()
    {
        // The seen flags and show counters persist in Config, so they are cleared first; otherwise
        // an earlier test or run could already have retired the rows.
        foreach (var key in new[] { SpotlightRules.SeenWuWaKey, SpotlightRules.SeenGuessKey, SpotlightRules.SeenEndfieldKey,
                     SpotlightRules.ShowsWuWaKey, SpotlightRules.ShowsGuessKey, SpotlightRules.ShowsEndfieldKey })
            Config.Remove(key);
        // No rows show before setup is completed.
        Assert.Equal(SpotlightRows.None, SpotlightRules.Rows(SpotlightRules.FromConfig(Live(setup: false))));

        var rows = SpotlightRules.Rows(SpotlightRules.FromConfig(Live()));
        Assert.Equal((true, SpotlightWuWaAction.Choose, "2.4", true, true, "1.3"),
            (rows.WuWa, rows.WuWaAction, rows.WuWaVersion, rows.Guess, rows.Endfield, rows.EndfieldVersion));
        // Built without FromConfig: once both games are selected, the WuWa row's action becomes
        // Play and the Endfield row drops out.
        var chosen = SpotlightRules.Rows(Live(wuwaSelected: true, endfieldSelected: true));
        Assert.Equal((SpotlightWuWaAction.Play, false), (chosen.WuWaAction, chosen.Endfield));

        // After MaxShows counted showings the next computation gives None, so every row has
        // retired.
        for (var shown = 0; shown < SpotlightRules.MaxShows; shown++)
            SpotlightRules.CountShown(SpotlightRules.Rows(SpotlightRules.FromConfig(Live())));
        Assert.Equal(SpotlightRows.None, SpotlightRules.Rows(SpotlightRules.FromConfig(Live())));

        // Setting the guess counter back to zero does not bring the row back once MarkSeen has
        // flagged it.
        Config.Set(SpotlightRules.ShowsGuessKey, 0);
        SpotlightRules.MarkSeen(wuwa: false, guess: true);
        Assert.False(SpotlightRules.Rows(SpotlightRules.FromConfig(Live())).Guess);
        // With the WuWa row absent and the other two present, the gaps come out as 0 and 14.
        Assert.Equal((0d, 14d), SpotlightRules.RowGaps(wuwa: false, endfield: true, guess: true));
    }

    [Fact]
    public void The_polish_pack_listing_gives_the_version_shortened()
    {
        // GameVersion "2.4.0" is reported as "2.4". No Endfield entry exists, so that lookup
        // returns false, and ShortVersion trims the spaces but keeps "6.5.1" whole.
        var packs = new[] { new LatestPack { Game = "WuWa", Language = "PL", PackVersion = "3", GameVersion = "2.4.0" } };
        Assert.True(SpotlightRules.HasWuWaPolish(packs, out var version));
        Assert.Equal("2.4", version);
        Assert.False(SpotlightRules.HasEndfieldPolish(packs, out version));
        Assert.Equal("6.5.1", SpotlightRules.ShortVersion(" 6.5.1 "));
    }

    [Fact]
    public async Task The_servers_newest_packs_show_as_an_update_and_the_release_note_reads_as_its_title()
    {
        // What the server stand-in's two routes answer.
        using var server = new Loopback
        {
            Body = """{"items":[{"game":"genshin","language":"pl","pack_version":"5.3.0-r2","game_version":"5.3.0"},{"game":"zzz","language":"pl"}]}""",
        };
        // Reads /api/app/supported-versions; of the two items only the one with versions comes
        // back, and the second item is dropped.
        var packs = await DashboardFeeds.LatestPacksAsync();
        Assert.Equal("/api/app/supported-versions", server.Got.Single().Path);
        var genshin = Assert.Single(packs!);
        // Revision r2 of the same number is newer than an installed r1.
        Assert.Equal(PackFreshness.UpdateAvailable, PackStatus.Compare("5.3.0-r1", genshin.PackVersion));

        // The first item (kind "revision", no id) is passed over for the new_version item, and the
        // language "PL" is sent lower-cased with limit=1.
        server.Body = """
            {"items":[{"kind":"revision"},{"release_id":"r9","game":"genshin","game_version":"5.3","kind":"new_version",
              "published_at":1735000000,"facts":{"new_lines":1200},"content":{"tagline":" Into the night "}}]}
            """;
        var note = await DashboardFeeds.LatestReleaseNoteAsync("PL");
        Assert.Equal("/api/app/release-notes?language=pl&limit=1", server.Got.Last().Path);
        Assert.Equal(("r9", 1200L, DateTimeOffset.FromUnixTimeSeconds(1735000000)), (note!.ReleaseId, note.NewLines, note.PublishedAt));
        // A tagline is trimmed and filled into the first format; when the tagline is blank and the
        // kind is new_version, the "is translated" format is used instead.
        Assert.Equal("Genshin Impact 5.3: Into the night",
            ReleaseNoteTitle.Build("Genshin Impact", note.GameVersion!, note.Kind, note.Tagline, "{0} {1}: {2}", "{0} {1} is translated", "{0} {1}: translation improved"));
        Assert.Equal("Genshin Impact 5.3 is translated",
            ReleaseNoteTitle.Build("Genshin Impact", "5.3", "new_version", " ", "{0} {1}: {2}", "{0} {1} is translated", "{0} {1}: translation improved"));
    }

    [Fact]
    public void Pack_versions_compare_by_number_and_revision_and_fall_back_to_equality()
    {
        // A null installed version means NotInstalled, and a blank latest version means Unknown.
        Assert.Equal(PackFreshness.NotInstalled, PackStatus.Compare(null, "1.0"));
        Assert.Equal(PackFreshness.Unknown, PackStatus.Compare("1.0", " "));
        // Missing trailing zero parts compare as equal, and parts compare as numbers, so 1.10 is
        // ahead of 1.9.
        Assert.Equal(PackFreshness.UpToDate, PackStatus.Compare("1.2", "1.2.0"));
        Assert.Equal(PackFreshness.UpToDate, PackStatus.Compare("1.10", "1.9"));
        // A revision suffix outranks the bare number of the same version.
        Assert.Equal(PackFreshness.UpdateAvailable, PackStatus.Compare("1.2.0", "1.2.0-r1"));
        // Text that is not a version falls back to an equality that ignores case and spaces;
        // "1.2-r", with no revision number, is not equal to "1.2" and so reports an update.
        Assert.Equal(PackFreshness.UpToDate, PackStatus.Compare("Beta", "beta "));
        Assert.Equal(PackFreshness.UpdateAvailable, PackStatus.Compare("1.2-r", "1.2"));
        // Sizes use 1024-based units: 15,728,640 bytes gives 15 MB, 2,576,980,378 gives 2.4 GB,
        // and a negative size shows as 0 MB.
        Assert.Equal(("15 MB", "2.4 GB", "0 MB"), (PackStatus.FormatSize(15_728_640, CultureInfo.InvariantCulture),
            PackStatus.FormatSize(2_576_980_378, CultureInfo.InvariantCulture), PackStatus.FormatSize(-1, CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void A_first_start_walks_to_sign_in_stops_there_and_once_dismissed_is_not_offered_again()
    {
        // With neither flag stored, a first run is needed.
        Config.Remove("SetupCompleted");
        Config.Remove("SetupDismissed");
        Assert.True(OnboardingFlow.IsFirstRunNeeded());

        var flow = new OnboardingFlow(OnboardingMode.FirstRun);
        // Back fails on the first step, and Advance fails until the EULA is accepted; the next
        // step then needs a game before it opens.
        Assert.False(flow.Back());
        Assert.False(flow.Advance());
        flow.EulaAccepted = true;
        Assert.True(flow.Advance());
        Assert.False(flow.Advance());
        flow.Game = "Genshin";
        Assert.True(flow.Advance());
        // The licence route refuses: nothing signs the flow in, so the step stays closed.
        Assert.False(flow.Advance());
        // Closing at SignIn exits with 1. Going back to Welcome is allowed, but jumping forward to
        // SignIn is refused.
        Assert.Equal((OnboardingStep.SignIn, 1), (flow.Step, flow.ExitCodeIfClosed));
        Assert.True(flow.GoTo(OnboardingStep.Welcome));
        Assert.False(flow.GoTo(OnboardingStep.SignIn));

        // Either flag alone, dismissed or completed, turns the first run off.
        Config.Set("SetupDismissed", true);
        Assert.False(OnboardingFlow.IsFirstRunNeeded());
        Assert.False(OnboardingFlow.IsFirstRunNeeded(setupCompleted: true, setupDismissed: false));
    }

    [Fact]
    public void Prepare_needs_the_key_and_the_pack_and_only_the_early_steps_go_back()
    {
        // All the early gates are open, so two Advances reach SignIn, Back returns one step, and
        // two more Advances pass SignIn to Prepare.
        var flow = new OnboardingFlow(OnboardingMode.FirstRun) { EulaAccepted = true, Game = "Genshin", SignedIn = true };
        flow.Advance();
        flow.Advance();
        Assert.True(flow.Back());
        Assert.True(flow.Advance() && flow.Advance());
        Assert.Equal(OnboardingStep.Prepare, flow.Step);
        // From Prepare there is no way back, not even through GoTo.
        Assert.False(flow.CanGoBack || flow.GoTo(OnboardingStep.Game));
        // PackSettled alone does not open Prepare, because the key is needed as well; closing at
        // this point exits with 3.
        flow.PackSettled = true;
        Assert.False(flow.Advance());
        Assert.Equal(3, flow.ExitCodeIfClosed);
        flow.KeyReady = true;
        // With both set, Prepare advances to the last step, which cannot advance further. Closing
        // there exits with 0, a rerun exits with 0 from the start, and a fresh first run exits
        // with 2.
        Assert.True(flow.Advance() && flow.IsLast && !flow.Advance());
        Assert.Equal(0, flow.ExitCodeIfClosed);
        Assert.Equal(0, new OnboardingFlow(OnboardingMode.Rerun).ExitCodeIfClosed);
        Assert.Equal(2, new OnboardingFlow(OnboardingMode.FirstRun).ExitCodeIfClosed);
    }
}
