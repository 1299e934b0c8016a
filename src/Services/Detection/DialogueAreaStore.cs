using System;
using System.Drawing;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Detection
{
    /// <summary>One committed change of the area.</summary>
    public readonly record struct AreaChange(string Region, DialogueAreaMode Mode, AreaOrigin Origin, bool Quiet, Rectangle Client);

    /// <summary>The area and the game it was taken for, to tell later whether it still holds.</summary>
    public readonly record struct AreaSnapshot(string Region, DialogueAreaMode Mode, string Game)
    {
        public static AreaSnapshot Take() =>
            new(DialogueAreaStore.Region, DialogueAreaStore.Mode, Config.Get<string>("Game", "Genshin"));

        /// <summary>
        /// This compares region, mode and game by value, so a change to any of them makes an
        /// earlier snapshot stale.
        /// </summary>
        public bool IsCurrent => this == Take();
    }

    /// <summary>The area's committed state, with one path that writes it.</summary>
    public static class DialogueAreaStore
    {
        /// <summary>
        /// These are config key names; renaming one loses what is already saved under it.
        /// </summary>
        public const string RegionKey = "Region";
        public const string ModeKey = "Region.Mode";
        public const string PreviousKey = "Region.Previous";
        /// <summary>The region last placed automatically.</summary>
        public const string FilledKey = "RegionAutoFilled";

        /// <summary>The area the machine last put in place, so a drag can be told from one it made.</summary>
        public const string WidenedKey = "Region.Widened";

        /// <summary>The region the player asked to keep as their own.</summary>
        public const string AcceptedKey = "Region.Accepted";

        /// <summary>Raised after each committed change of the region.</summary>
        public static event Action<AreaChange>? Changed;

        public static string Region => Config.Get<string>(RegionKey, string.Empty);

        public static DialogueAreaMode Mode => DialogueArea.ModeOf(
            Config.Get<string>(ModeKey), Region, Config.Get<string>(FilledKey));

        public static void Commit(Rectangle area, DialogueAreaMode mode, AreaOrigin origin, bool quiet,
            Rectangle client = default) =>
            Commit(DialogueArea.Format(area), mode, origin, quiet, client);

        public static void Commit(string region, DialogueAreaMode mode, AreaOrigin origin,
            bool quiet, Rectangle client = default)
        {
            // This is read before any write, so the unchanged check and the widening bookkeeping
            // see the region as it was.
            var old = Region;

            // A typed or drawn area drops any widening.
            if (origin == AreaOrigin.Drawn || origin == AreaOrigin.Typed)
            {
                // This runs before the unchanged check, so even redrawing the same region drops
                // the undo.
                Config.Set(WidenedKey, string.Empty);
                Config.Set(PreviousKey, string.Empty);
            }

            // A widening always goes on, so its bookkeeping runs even when the region is
            // unchanged.
            if (region == old && mode == Mode && origin != AreaOrigin.Widened) return;

            if (origin == AreaOrigin.Widened)
            {
                var widened = Config.Get<string>(WidenedKey);
                // Previous is written only when leaving a region that is not itself the last
                // widening. Widening R0 to R1 stores R0, and widening R1 again to R2 keeps R0.
                if (old != widened) Config.Set(PreviousKey, old);
                Config.Set(WidenedKey, region);
            }

            Config.Set(RegionKey, region);
            Config.Set(ModeKey, DialogueArea.Name(mode));
            // Only zoned commits record the filled region, which Mode reads back.
            if (mode == DialogueAreaMode.Auto) Config.Set(FilledKey, region);

            // Counting is skipped when Counters is null; a default client counts as 0 by 0.
            Counters?.CountArea(Config.Get("Game", "Genshin"), origin, client.Width, client.Height);

            // This is raised after all writes, so handlers read the new Region and Mode.
            Changed?.Invoke(new AreaChange(region, mode, origin, quiet, client));
        }

        public static void CommitDrawing(Rectangle area) => CommitDrawing(DialogueArea.Format(area));

        /// <summary>A drawn region keeps an exact mode and is otherwise the player's own.</summary>
        public static void CommitDrawing(string region) =>
            Commit(region, Mode == DialogueAreaMode.Exact ? DialogueAreaMode.Exact : DialogueAreaMode.Hand,
                AreaOrigin.Drawn, false);

        /// <summary>Whether the current region is a widening of an earlier one that can still be undone.</summary>
        public static bool IsWidened
        {
            get
            {
                var widened = Config.Get<string>(WidenedKey);
                // A widening counts only in hand mode, while the region still equals the stored
                // widening and the earlier region parses.
                return Mode == DialogueAreaMode.Hand
                    && !string.IsNullOrEmpty(widened) && Region == widened
                    && DialogueArea.Parse(Config.Get<string>(PreviousKey)) is not null;
            }
        }

        /// <summary>The honour, changed: on keeps what is typed, off hands the width back.</summary>
        public static bool KeepExact(bool on)
        {
            var region = Region;
            if (DialogueArea.Parse(region) is null) return false;

            var mode = Mode;
            if (on)
            {
                if (mode == DialogueAreaMode.Exact) return false;
                // A widened region goes back to the one it was widened from.
                var widened = IsWidened;
                // Widened and Previous stay stored, but exact mode makes IsWidened false.
                if (widened) region = Config.Get<string>(PreviousKey);
                Commit(region, DialogueAreaMode.Exact,
                    widened ? AreaOrigin.Undone : AreaOrigin.Chosen, false);
                return true;
            }

            // Turning it off acts only from exact and always lands on hand, never zoned.
            if (mode != DialogueAreaMode.Exact) return false;
            Commit(region, DialogueAreaMode.Hand, AreaOrigin.Chosen, false);
            return true;
        }

        /// <summary>The player keeps the widening: it is no longer offered for undoing.</summary>
        public static bool KeepWidened()
        {
            if (!IsWidened) return false;
            // The region stays as it is; clearing the two keys is what makes IsWidened false.
            Config.Set(WidenedKey, string.Empty);
            Config.Set(PreviousKey, string.Empty);
            Counters?.CountChoice(Config.Get("Game", "Genshin"), "keptWidened");
            return true;
        }

        /// <summary>The player keeps the current region as their own.</summary>
        public static void KeepMine()
        {
            // This is kept as a string, so any later change of the region ends IsKeptMine until it
            // is kept again.
            Config.Set(AcceptedKey, Region);
            Counters?.CountChoice(Config.Get("Game", "Genshin"), "keptMine");
        }

        /// <summary>Whether the current region is the one the player kept.</summary>
        public static bool IsKeptMine =>
            !string.IsNullOrEmpty(Region) && Region == Config.Get<string>(AcceptedKey);

        /// <summary>Counts area changes and choices; null turns counting off.</summary>
        internal static DialogueAreaCounters? Counters { get; set; } = DialogueAreaCounters.Default;
    }
}
