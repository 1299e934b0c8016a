using System.Drawing;

namespace GI_Subtitles.Services.Detection;

/// <summary>
/// The rules about the saved dialogue area, apart from the window and the game files:
/// reading what <c>capture.dialogueMode</c> holds (including the value an older version wrote), whether detection may
/// still place an area, and how to keep the session's attempt caches steady.
/// </summary>
public static class DialogueArea
{
    /// <summary>
    /// What <paramref name="stored"/> means, given the saved area and the area Kaption would fill in
    /// (<paramref name="region"/> holds the same client coordinates the key does). A missing, unrecognised or malformed
    /// value is judged from the area itself: an empty region, or one equal to <paramref name="filledByKaption"/>, is
    /// the value a previous version filled in without remembering; anything else was drawn or typed.
    /// </summary>
    public static DialogueAreaMode ModeOf(string? stored, string? region, string? filledByKaption)
    {
        // The stored value is matched after trimming and lowering, so " Hand " reads as hand.
        switch (stored?.Trim().ToLowerInvariant())
        {
            case "auto": return DialogueAreaMode.Auto;
            case "hand": return DialogueAreaMode.Hand;
            case "exact": return DialogueAreaMode.Exact;
        }
        // Only an unrecognised or missing value reaches this point. A region that does not parse
        // counts as auto, and so does one equal to the area Kaption would fill in. A parsed region
        // counts as hand when Kaption would fill in nothing, or when the two strings differ at
        // all, even by spacing.
        return CaptureRegionValidator.TryParse(region, out _, out _, out _, out _)
            ? string.IsNullOrEmpty(filledByKaption) || region != filledByKaption
                ? DialogueAreaMode.Hand
                : DialogueAreaMode.Auto
            : DialogueAreaMode.Auto;
    }

    /// <summary>The stored name of <paramref name="mode"/>, as <see cref="ModeOf"/> reads it.</summary>
    public static string Name(DialogueAreaMode mode) => mode switch
    {
        DialogueAreaMode.Hand => "hand",
        DialogueAreaMode.Exact => "exact",
        _ => "auto",
    };

    /// <summary>
    /// Whether detection may still put an area on its own:
    /// only for a known game that is not a dev session, not a cloud voice session, not while options are open, and with
    /// nothing chosen deliberately this session. A mode chosen on disk counts as the choice too.
    /// </summary>
    public static bool MayPlace(in PlaceContext c) =>
        c.KnownGame && !c.DevSkipGameGate && !c.CloudSession && !c.Busy &&
        (c.Mode == DialogueAreaMode.Auto || (c.Mode == DialogueAreaMode.Hand && !c.HandDecided));

    /// <summary>
    /// Keeps the two caches that remember this session's attempts steady after the area changes on disk: both marked for
    /// the client area, or both reset.
    /// </summary>
    public static void SyncCaches(in AreaChange c, DialogueAreaFollow follow, DialogueAreaWatch watch)
    {
        // Placed and followed areas mark both caches for the same client area, so the two agree.
        // Placed and followed with an empty client, and every other origin except widened, fall
        // through to a reset of both.
        switch (c.Origin)
        {
            case AreaOrigin.Placed:
            case AreaOrigin.Followed:
                if (!c.Client.IsEmpty) { follow.MarkPlaced(c.Client); watch.MarkDecided(c.Client); return; }
                break;
            // A widened area leaves both caches as they are.
            case AreaOrigin.Widened:
                return;
        }
        follow.Reset();
        watch.Forget();
    }

    /// <summary>
    /// Writes x,y,width,height with no spaces, for example 10,20,300,80.
    /// </summary>
    public static string Format(Rectangle r) => $"{r.X},{r.Y},{r.Width},{r.Height}";

    /// <summary>The same reading the placer and the capture key use, as one rectangle; null when the text is not four numbers.</summary>
    public static Rectangle? Parse(string? region) =>
        CaptureRegionValidator.TryParse(region, out int x, out int y, out int w, out int h) ? new Rectangle(x, y, w, h) : null;

    /// <summary>
    /// The same reading as the string overload, taking the four parts already split.
    /// </summary>
    public static Rectangle? Parse(string[]? region) =>
        CaptureRegionValidator.TryParse(region, out int x, out int y, out int w, out int h) ? new Rectangle(x, y, w, h) : null;
}
