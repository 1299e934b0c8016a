/*
 * Tests the settings pages' logic without a window: the Windows startup switch against an
 * in-memory Run key, the dialogue area's clamping, storage and parsing, and theme and language
 * resolution. The startup tests hand WindowsStartup a fake store, so they never write to a real
 * Run key. DialogueRegionTests read and write the shared static Config, so the class sits in the
 * "config" collection, which xUnit does not run in parallel with other classes in that collection.
 */
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Startup;
using GI_Subtitles.Services.Validation;
using GI_Subtitles.Themes;
using GI_Subtitles.Views.Shell;

namespace Kaption.Tests;

/// <summary>Start with Windows, as the game page's switch carries it out on a Run key of the test's own.</summary>
public class StartWithWindowsTests
{
    private const string Exe = @"C:\Games\Kaption\Kaption.exe";

    /// <summary>
    /// In-memory Run key. Value names compare case-insensitively, and ReadAll returns a copy, so
    /// deletes made while walking its result do not modify the dictionary being enumerated.
    /// </summary>
    private sealed class RunKey : IRunKeyStore
    {
        public readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, string> ReadAll() => new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase);
        public void Set(string name, string command) => Values[name] = command;
        public void Delete(string name) => Values.Remove(name);
    }

    [Fact]
    public void Turning_it_on_writes_the_entry_once()
    {
        var key = new RunKey();
        WindowsStartup.Apply(true, Exe, key);
        // The stored command is the quoted path followed by the tray flag, here
        // "C:\Games\Kaption\Kaption.exe" in quotes, then --tray.
        Assert.Equal("\"" + Exe + "\" --tray", key.Values[WindowsStartup.ValueName]);
        // Applying again with the entry already in place yields a plan marked as a no-op.
        Assert.True(WindowsStartup.Apply(true, Exe, key).IsNoOp);
    }

    [Fact]
    public void Turning_it_on_replaces_older_entries_and_leaves_other_programs_alone()
    {
        var key = new RunKey();
        key.Values["GI-Subtitles"] = @"C:\Old\GI-Subtitles.exe";
        key.Values["Kaption"] = "\"D:\\Moved\\Kaption.exe\" --tray";
        key.Values["Steam"] = "\"C:\\Steam\\steam.exe\" -silent";
        WindowsStartup.Apply(true, Exe, key);
        // The old GI-Subtitles entry is gone, Kaption now points at the new path, and Steam is
        // untouched. Order() sorts the keys so the check does not depend on dictionary order.
        Assert.Equal(["Kaption", "Steam"], key.Values.Keys.Order());
        Assert.Equal("\"" + Exe + "\" --tray", key.Values["Kaption"]);
    }

    [Fact]
    public void Turning_it_off_removes_every_entry_that_starts_Kaption()
    {
        var key = new RunKey();
        key.Values["Kaption"] = "\"" + Exe + "\" --tray";
        // Forward slashes, which Windows takes too, so the paths read the same where the tests run.
        key.Values["Renamed"] = "C:/x.exe.d/Kaption.exe --tray";
        key.Values["Helper"] = "C:/Tools/KaptionHelper.exe";
        var plan = WindowsStartup.Apply(false, null, key);
        Assert.Null(plan.SetCommand);
        // Renamed goes because its command runs Kaption.exe, even though ".exe" also appears in
        // its folder name. Helper stays because its file is KaptionHelper.exe.
        Assert.Equal(["Helper"], key.Values.Keys);
    }

    [Fact]
    public void A_run_without_its_own_executable_changes_nothing()
    {
        var stale = new Dictionary<string, string> { ["GI-Subtitles"] = @"C:\Old\GI-Subtitles.exe" };
        // Turning startup on with no executable of its own plans nothing, even though a stale
        // entry is present.
        Assert.True(WindowsStartup.Plan(true, null, stale).IsNoOp);
        Assert.False(WindowsStartup.MayTouchRunKey(false, " "));
        Assert.False(WindowsStartup.MayTouchRunKey(true, Exe));
        // The test host is no Kaption executable, so nothing is resolved for it.
        Assert.Null(WindowsStartup.ResolveExecutable("/usr/bin/dotnet", "/tmp/testhost.dll", _ => true));
    }
}

/// <summary>The dialogue area as the game page picks and stores it, and as translation reads it back.</summary>
[Collection("config")]
public class DialogueRegionTests
{
    [Fact]
    public void A_picked_area_is_clamped_to_the_desktop_and_stored_where_translation_reads_it()
    {
        // Clears the stored area first, so values left by an earlier run cannot satisfy the
        // assertions.
        foreach (var key in new[] { DialogueAreaStore.RegionKey, DialogueAreaStore.ModeKey, DialogueAreaStore.FilledKey })
            Config.Remove(key);
        // A drag past the left edge of a desktop whose left monitor starts at -1920, as RegionPicker clamps it.
        Assert.True(CaptureRegionBounds.TryClamp(-2000, 900, 400, 300, -1920, 0, 3840, 1080, out var x, out var y, out var w, out var h));
        // Worked example: x = -2000 is clamped to -1920, so the width shrinks from 400 to -1600 -
        // (-1920) = 320. The bottom edge of 900 + 300 = 1200 is cut at 1080, leaving a height of
        // 180.
        DialogueAreaStore.CommitDrawing($"{x},{y},{w},{h}");

        Assert.Equal("-1920,900,320,180", DialogueAreaStore.Region);
        Assert.Equal(DialogueAreaMode.Hand, DialogueAreaStore.Mode);
        // Reads the raw Config entry back, so the stored string must be in the format translation
        // parses.
        Assert.True(CaptureRegionValidator.TryParse(Config.Get<string>(DialogueAreaStore.RegionKey), out var px, out _, out var pw, out _));
        Assert.Equal((-1920, 320), (px, pw));

        // The page's mode choices keep the area.
        DialogueAreaStore.Commit(DialogueAreaStore.Region, DialogueAreaMode.Auto, AreaOrigin.Chosen, false);
        Assert.Equal(DialogueAreaMode.Auto, DialogueAreaStore.Mode);
        // KeepExact(true) switches the mode to Exact and leaves the region as it was.
        Assert.True(DialogueAreaStore.KeepExact(true));
        Assert.Equal((DialogueAreaMode.Exact, "-1920,900,320,180"), (DialogueAreaStore.Mode, DialogueAreaStore.Region));
        // Back in hand mode, a region that was never widened offers no undo.
        Assert.True(DialogueAreaStore.KeepExact(false));
        Assert.False(DialogueAreaStore.IsWidened);
    }

    [Fact]
    public void A_selection_that_leaves_too_little_on_the_desktop_is_not_kept()
    {
        // Only -1915 - (-1920) = 5 pixels remain on the desktop, so the selection is rejected.
        Assert.False(CaptureRegionBounds.TryClamp(-1925, 0, 10, 100, -1920, 0, 3840, 1080, out _, out _, out _, out _));
        Assert.False(CaptureRegionBounds.TryClamp(100, 100, 0, 50, 0, 0, 1920, 1080, out _, out _, out _, out _));
        // A desktop of zero size accepts no selection.
        Assert.False(CaptureRegionBounds.TryClamp(100, 100, 50, 50, 0, 0, 0, 0, out _, out _, out _, out _));
        // The area 1912 + 100 is cut at 1920, leaving a width of 8, which is kept.
        Assert.True(CaptureRegionBounds.TryClamp(1912, 0, 100, 8, 0, 0, 1920, 1080, out var x, out _, out var w, out _));
        Assert.Equal((1912, 8), (x, w));
    }

    /// <summary>
    /// Spaces around the numbers are tolerated. Three parts, decimals, semicolons and null are
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData(" 10, 20 ,300,80", true)]
    [InlineData("10,20,300", false)]
    [InlineData("10,20,300.5,80", false)]
    [InlineData("10;20;300;80", false)]
    [InlineData(null, false)]
    public void An_area_reads_as_four_whole_numbers(string? region, bool reads) =>
        Assert.Equal(reads, CaptureRegionValidator.TryParse(region, out _, out _, out _, out _));
}

/// <summary>The look page's theme and language choices, resolved without a window.</summary>
public class ThemeAndLanguageTests
{
    [Fact]
    public void High_contrast_wins_then_the_choice_then_the_Windows_flag()
    {
        // The high-contrast flag overrides even an explicit Light choice.
        Assert.Equal(AppTheme.HighContrast, ThemeService.Resolve(ThemePreference.Light, false, true));
        Assert.Equal(AppTheme.Dark, ThemeService.Resolve(ThemePreference.Dark, true, false));
        // Under Auto, a true Windows flag gives Light, and a missing flag (null) falls back to
        // Dark.
        Assert.Equal(AppTheme.Light, ThemeService.Resolve(ThemePreference.Auto, true, false));
        Assert.Equal(AppTheme.Dark, ThemeService.Resolve(ThemePreference.Auto, null, false));
        Assert.Equal(ThemePreference.Light, ThemeService.Parse("light"));
        // Text that names no preference parses as Auto.
        Assert.Equal(ThemePreference.Auto, ThemeService.Parse("7"));
    }

    /// <summary>
    /// The whole culture must match, without regard to case, so a bare "pl" falls back to English.
    /// </summary>
    [Theory]
    [InlineData("pl-PL", UiLanguage.Polish)]
    [InlineData("PL-pl", UiLanguage.Polish)]
    [InlineData("pl", UiLanguage.English)]
    [InlineData("de-DE", UiLanguage.English)]
    [InlineData(null, UiLanguage.English)]
    public void The_UI_language_is_Polish_or_English(string? culture, string expected) =>
        Assert.Equal(expected, UiLanguage.Normalize(culture!));
}
