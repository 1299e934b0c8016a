using System.Drawing;

namespace GI_Subtitles.Services.Hints;

/// <summary>
/// One user-visible string, held by the key it is filed under, with the
/// English shown when no translation answers.
/// </summary>
public readonly record struct HintText(string Key, string Fallback);

/// <summary>
/// What one place shows, and against which input key it is worth showing.
///
/// <para>
/// An entry filed against an input key cannot be shown while that input is
/// unbound. <see cref="KeyId"/> names the input the place is about; zero means
/// the entry depends on no shortcut and is always available.
/// </para>
/// </summary>
public sealed record HintEntry(
    string Id,
    HintEntryKind Kind,
    int KeyId,
    string TextKey,
    string Fallback,
    string? LeadKey = null,
    string? LeadFallback = null,
    double Seconds = 0);

/// <summary>
/// The name of the key bound to each input, by catalog key id. An input with
/// no name is unbound.
/// </summary>
public readonly struct HintBindings
{
    /// <summary>
    /// Null in a default-constructed struct. Of checks for that, so default bindings allow only
    /// entries filed against key id zero.
    /// </summary>
    private readonly IReadOnlyDictionary<int, string> _byId;

    /// <summary>Bindings by catalog key, as the page reads them.</summary>
    public HintBindings(IReadOnlyDictionary<int, string> byId) => _byId = byId;

    /// <summary>One entry per catalog input that <paramref name="describe"/> names;
    /// an input it answers with nothing is left out.</summary>
    public static HintBindings From(Func<int, string?> describe)
    {
        // Only ids listed in HintCatalog.KeyIds are asked about. A new shortcut constant left out
        // of that list is never bound, so every entry filed against it stays hidden.
        var byId = new Dictionary<int, string>(HintCatalog.KeyIds.Count);
        if (describe is not null)
        {
            foreach (var keyId in HintCatalog.KeyIds)
            {
                var name = describe(keyId);
                // A null or empty name means unbound and gets no entry, so the dictionary holds
                // only real key names.
                if (!string.IsNullOrEmpty(name))
                    byId[keyId] = name;
            }
        }
        return new HintBindings(byId);
    }

    /// <summary>One input's key name; null for an input with no entry, because an
    /// unbound key is not shown rather than shown with nothing in it.</summary>
    public string? Of(int keyId) =>
        _byId is not null && _byId.TryGetValue(keyId, out var name) && !string.IsNullOrEmpty(name) ? name : null;

    /// <summary>
    /// Whether the entry's subject is available at all. An entry filed against
    /// key id zero has no key and is always available; one filed against an
    /// input is available when that input is bound.
    /// </summary>
    public bool Allows(HintEntry entry) =>
        entry is not null && (entry.KeyId == 0 || Of(entry.KeyId) is not null);
}

/// <summary>
/// The catalog for the app's own explanatory surfaces: the shortcuts sheet,
/// the status-area cards, the strip and the echoes.
/// </summary>
public static class HintCatalog
{
    /// <summary>The shortcut that stops and resumes translating.</summary>
    public const int KeyToggleTranslation = 9000;
    /// <summary>The shortcut that hides and shows the subtitles.</summary>
    public const int KeyHideSubtitles = 9002;
    /// <summary>The shortcut that shows the dialogue frame.</summary>
    public const int KeyShowDialogueFrame = 9003;
    /// <summary>The shortcut that translates text on screen.</summary>
    public const int KeyQuickTranslate = 9005;
    /// <summary>The shortcut that opens the feedback dialog for the line being shown.</summary>
    public const int KeyFixLine = 9007;

    /// <summary>How long an echo stays up.</summary>
    public const double EchoSeconds = 4;
    /// <summary>An echo that only confirms what the window already shows goes quicker.</summary>
    public const double ShortEchoSeconds = 2.5;
    /// <summary>A tip's floor, and the cap that stops a long card outstaying its usefulness.</summary>
    public const double MinTipSeconds = 6;
    /// <summary>
    /// TipSeconds reaches this cap at 150 characters.
    /// </summary>
    public const double MaxTipSeconds = 12;

    /// <summary>Every input-keyed entry's key.</summary>
    public static IReadOnlyList<int> KeyIds { get; } = new[]
    {
        KeyToggleTranslation, KeyHideSubtitles,
        KeyShowDialogueFrame, KeyQuickTranslate, KeyFixLine,
    };

    // --- the shortcuts sheet ------------------------------------------------

    /// <summary>The sheet's headline.</summary>
    public static readonly HintText SheetHeader =
        new("Hint_Sheet_Header", "Kaption · shortcuts");

    /// <summary>The sheet's rows, in reading order.</summary>
    public static IReadOnlyList<HintEntry> SheetRows { get; } = new[]
    {
        new HintEntry("key-quick-translate", HintEntryKind.SheetRow, KeyQuickTranslate,
            "Hint_Key_9005", "Translate any text on screen"),
        new HintEntry("key-hide", HintEntryKind.SheetRow, KeyHideSubtitles,
            "Hint_Key_9002", "Hide or show subtitles"),
        new HintEntry("key-fix-line",  HintEntryKind.SheetRow, KeyFixLine,
            "Hint_Key_9007", "Fix this line"),
        new HintEntry("key-toggle",    HintEntryKind.SheetRow, KeyToggleTranslation,
            "Hint_Key_9000", "Stop or resume translating"),
    };

    /// <summary>Whether any of the sheet's rows is available.</summary>
    public static bool HasRows(HintBindings bindings)
    {
        // Stops at the first available row. RowsFor would give the same answer by building a list.
        foreach (var row in SheetRows)
            if (bindings.Allows(row))
                return true;
        return false;
    }

    /// <summary>The sheet's rows that are available, in reading order.</summary>
    public static List<HintEntry> RowsFor(HintBindings bindings)
    {
        // Keeps SheetRows order. Nothing is sorted, so the sheet reads in declaration order.
        var rows = new List<HintEntry>(SheetRows.Count);
        foreach (var row in SheetRows)
            if (bindings.Allows(row))
                rows.Add(row);
        return rows;
    }

    /// <summary>The sheet's footer row: which shortcut opens the list again, with
    /// the key rendered into the line.</summary>
    public static readonly HintEntry SheetFooter =
        new("footer", HintEntryKind.SheetFooter, KeyShowDialogueFrame,
            "Hint_Sheet_Footer", "{0} shows this again");

    /// <summary>The footer's other half, for when <see cref="KeyShowDialogueFrame"/>
    /// is unbound.</summary>
    public static readonly HintText SheetFooterNoKey =
        new("Hint_Sheet_Footer_NoKey", "This list is in Kaption too, on the Shortcuts tab.");

    // --- the echoes ---------------------------------------------------------
    // The line that says what just changed, named by the user's own key.

    public static readonly HintEntry EchoSubtitlesHidden =
        new("echo-subs-hidden", HintEntryKind.Echo, KeyHideSubtitles,
            "Hint_Echo_SubsHidden", "Subtitles hidden. {0} brings them back.", null, null, EchoSeconds);
    /// <summary>
    /// Filed against zero: confirming that the subtitles are back needs no key name.
    /// </summary>
    public static readonly HintEntry EchoSubtitlesBack =
        new("echo-subs-back", HintEntryKind.Echo, 0,
            "Hint_Echo_SubsBack", "Subtitles are back.", null, null, ShortEchoSeconds);
    public static readonly HintEntry EchoStopped =
        new("echo-stopped", HintEntryKind.Echo, KeyToggleTranslation,
            "Hint_Echo_Stopped", "Translation stopped. {0} starts it again.", null, null, EchoSeconds);
    public static readonly HintEntry EchoHintsOff =
        new("echo-hints-off", HintEntryKind.Echo, 0,
            "Hint_Echo_HintsOff", "Hints are off. Turn them on in Kaption, on the Shortcuts tab.", null, null, EchoSeconds);

    // --- the status-area cards ----------------------------------------------
    // A card says what the line costs and what to do about it.

    public static readonly HintEntry TipSubtitlesHidden =
        new("subs-hidden", HintEntryKind.StateTip,   KeyHideSubtitles,
            "Hint_Tip_SubsHidden",
            "Someone is talking and subtitles are hidden. {0} shows them.");
    /// <summary>
    /// These cards carry a lead-in (LeadKey, LeadFallback) that Compose puts in front of the
    /// sentence.
    /// </summary>
    public static readonly HintEntry TipNoDialogue =
        new("no-dialogue", HintEntryKind.StateTip,   0,
            "Hint_Tip_NoDialogue", "Talk to someone in the game and the Polish line shows up.",
            "shell_Card_NoDialogue", "No dialogue seen yet");
    public static readonly HintEntry TipNoMatch =
        new("no-match", HintEntryKind.StateTip,   0,
            "Hint_Tip_NoMatch", "Check that the game's text is in English.",
            "shell_Card_NoMatch", "Kaption sees text but can't find the line");
    /// <summary>The two causes of an unreadable dialogue area, split because they
    /// mean different remedies: a window that is too small, and one that is partly
    /// off the screen.</summary>
    public static readonly HintEntry TipAreaHeldSmall =
        new("area-held-small", HintEntryKind.StateTip, 0,
            "Hint_Tip_AreaSmall",
            "The game's window is too small, so Kaption can't read the dialogue. Make it bigger.");
    /// <summary>
    /// Kept separate from TipAreaHeldSmall because the remedy differs; a caller picks one by cause.
    /// </summary>
    public static readonly HintEntry TipAreaHeldOff =
        new("area-held-off", HintEntryKind.StateTip, 0,
            "Hint_Tip_AreaOff",
            "The game's window is partly off the screen, so Kaption can't read the dialogue. Move it back.");

    /// <summary>
    /// Teaching cards are filed against their shortcut, so an unbound key suppresses the card that
    /// would tell the user to press it.
    /// </summary>
    public static readonly HintEntry TipQuickTranslate =
        new("quick-translate", HintEntryKind.TeachingTip, KeyQuickTranslate,
            "Hint_Tip_QuickTranslate",
            "A quest, an item or a menu in English? Press {0} and mark the text.");

    public static readonly HintEntry TipFixLine =
        new("fix-line", HintEntryKind.TeachingTip, KeyFixLine,
            "Hint_Tip_FixLine",
            "A line reads wrong? Press {0} and write a better one. It works right away.");

    /// <summary>The teaching cards.</summary>
    public static IReadOnlyList<HintEntry> TeachingTips { get; } = new[]
    {
        TipQuickTranslate, TipFixLine,
    };

    // --- the strip -----------------------------------------------------------

    public static readonly HintText StripPin =
        new("Hint_Strip_Pin", "Keep on screen");
    /// <summary>
    /// The strip's words take no key name, so they are plain texts rather than entries.
    /// </summary>
    public static readonly HintText StripUnpin =
        new("Hint_Strip_Unpin", "Unpin");
    public static readonly HintText StripMove =
        new("Hint_Strip_Move", "Move to another spot");
    public static readonly HintText StripHide =
        new("Hint_Strip_Hide", "Hide");
    public static readonly HintText StripNever =
        new("Hint_Strip_Never", "Don't show again");

    // --- enumeration surface -------------------------------------------------

    /// <summary>Every declared entry, the sheet's rows drawn from
    /// <see cref="SheetRows"/>.</summary>
    public static IReadOnlyList<HintEntry> Entries { get; } = new[]
    {
        SheetRows[0], SheetRows[1], SheetRows[2],
        SheetRows[3],
        SheetFooter,
        EchoSubtitlesHidden, EchoSubtitlesBack, EchoStopped, EchoHintsOff,
        TipSubtitlesHidden, TipNoDialogue, TipNoMatch,
        TipAreaHeldSmall, TipAreaHeldOff,
        TipQuickTranslate, TipFixLine,
    };

    /// <summary>Every declared non-entry line — the sheet's header and
    /// footer fallback, and the strip's words.</summary>
    public static IReadOnlyList<HintText> Labels { get; } = new[]
    {
        SheetHeader, SheetFooterNoKey,
        StripPin, StripUnpin, StripMove, StripHide, StripNever,
    };

    // --- card sizing ---------------------------------------------------------

    /// <summary>How long a card stays up: two seconds plus one second per fifteen
    /// characters, held between <see cref="MinTipSeconds"/> and
    /// <see cref="MaxTipSeconds"/>.</summary>
    public static double TipSeconds(int chars) =>
        Math.Clamp(2 + Math.Max(0, chars) / 15.0, MinTipSeconds, MaxTipSeconds);

    // --- line composition ----------------------------------------------------

    /// <summary>
    /// Puts an entry's lead-in in front of its sentence. The two strings stay
    /// separate in the catalog, and the period that separates them is supplied
    /// here rather than written into either string. Without a lead-in the
    /// sentence is returned as it is.
    /// </summary>
    public static string Compose(string? lead, string text)
    {
        // TrimEnd removes every trailing period, so "Wait..." becomes "Wait" before the single
        // period is added. A lead of only whitespace becomes empty and is dropped.
        lead = lead?.Trim().TrimEnd('.');
        // For example, "No dialogue seen yet" and "Talk to someone…" become "No dialogue seen yet.
        // Talk to someone…".
        return string.IsNullOrEmpty(lead) ? text : $"{lead}. {text}";
    }
}

/// <summary>
/// The cursor's timeline for the status strip — pure, so it can be tested
/// rather than watched.
///
/// <para>
/// A pause of [<see cref="RestMs"/>] on the card opens the strip. Once open, the
/// strip stays while the cursor is on the card or on the strip, and
/// [<see cref="LeaveMs"/>] spent away from both retires it; the time away is kept
/// in [<see cref="HintPointerState.OutsideSinceMs"/>].
/// </para>
/// </summary>
public static class HintInteractivity
{
    /// <summary>How often the poll asks where the cursor is.</summary>
    public const int TickMs = 200;
    /// <summary>How long the cursor must hold still over the card before a strip may
    /// open.</summary>
    public const int RestMs = 400;
    /// <summary>How long the cursor must stay off the strip, once off it, before the
    /// strip retires.</summary>
    public const int LeaveMs = 600;
    /// <summary>How far a resting cursor may drift and still count as still.</summary>
    public const double RestSlopDip = 4;

    /// <summary>One poll's reading, folded into the state to come.</summary>
    /// <param name="pointerVisible">False while the cursor is not drawn; a cursor that
    /// is not drawn cannot be permission to show a strip.</param>
    /// <param name="pointer">Where the cursor is, in overlay-local device pixels.</param>
    /// <param name="card">The card's bounds; empty when nothing is up.</param>
    /// <param name="strip">The strip's real bounds; empty when none is on screen.</param>
    /// <param name="nowMs">A monotonic ~1 ms clock — <see cref="Environment.TickCount64"/>.</param>
    /// <param name="slopPx">How far the cursor may drift and still hold still; see
    /// <see cref="RestSlopDip"/>. A parameter rather than a monitor read, so
    /// the tick stays pure.</param>
    public static HintPointerState Next(
        HintPointerState state,
        bool pointerVisible,
        Point pointer,
        Rectangle card,
        Rectangle strip,
        long nowMs,
        int slopPx)
    {
        // A hidden cursor resets everything, closing an open strip and leaving the state unarmed.
        if (!pointerVisible)
            return default;

        // An empty Rectangle contains no point, so with no card up this branch never runs.
        if (card.Contains(pointer))
        {
            // Unarmed stays unarmed while on the card. The cursor must first leave the card, which
            // produces Away with Armed true, so a card that appears under a still cursor cannot
            // open a strip by itself.
            if (!state.Armed)
                return new HintPointerState();

            // Resting is the cursor standing still to within a few device pixels;
            // while it holds, the rest keeps its first position and time.
            var held = state.RestSinceMs is not null &&
                       Math.Abs(pointer.X - state.RestAt.X) <= slopPx &&
                       Math.Abs(pointer.Y - state.RestAt.Y) <= slopPx;
            var restAt = held ? state.RestAt : pointer;
            var restSince = held ? state.RestSinceMs!.Value : nowMs;
            // With 200 ms polling, the rest starts at one reading and counts two readings later,
            // when 400 ms have passed.
            var resting = nowMs - restSince >= HintInteractivity.RestMs;
            // Open is sticky: a strip the rest already opened stays open.
            var open = state.StripOpen || resting;

            // OutsideSinceMs is cleared, so returning to the card cancels any leave clock that was
            // running.
            return new HintPointerState(true, open, resting, restAt, restSince, null);
        }

        // There is no strip, or the cursor is on it: nothing to time, so only
        // whether the strip is open is kept.
        if (!state.StripOpen || strip.Contains(pointer))
        {
            // Armed is kept true here. The leave clock is dropped, so a cursor that reaches the
            // strip and leaves again starts a fresh 600 ms.
            return HintPointerState.Away with { StripOpen = state.StripOpen };
        }

        // Off the strip and off the card: running out the leave clock.
        var outsideSince = state.OutsideSinceMs ?? nowMs;
        // The clock starts at the first reading away. At 200 ms polling, the readings at 0, 200
        // and 400 ms keep the strip, and the one at 600 ms retires it.
        if (nowMs - outsideSince < HintInteractivity.LeaveMs)
        {
            return HintPointerState.Away with
            {
                StripOpen = true,
                OutsideSinceMs = outsideSince,
            };
        }

        // Closed but still armed, so a new rest on the card can reopen the strip without leaving
        // first.
        return HintPointerState.Away;
    }
}

/// <summary>The cursor's timeline, as a value passed from one tick to the next.</summary>
public readonly record struct HintPointerState(
    bool Armed,
    bool StripOpen,
    bool Resting,
    Point RestAt,
    long? RestSinceMs,
    long? OutsideSinceMs)
{
    /// <summary>Whether the strip is open or the cursor is resting.</summary>
    public bool Holds => StripOpen || Resting;

    /// <summary>
    /// Armed with nothing timed: the state for a cursor off the card. It differs from default,
    /// which is unarmed.
    /// </summary>
    internal static HintPointerState Away => new(true, false, false, default, null, null);
}
