using System;
using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// The readers that are running for the current game. Built once when a session starts and not rebuilt
/// until it ends, so a reader never switches on and off as the user reaches and leaves their screens.
/// </summary>
///
/// <remarks>
/// <para>
/// Templates are loaded here, against the game's canvas, so a set that does not fit is never shown to a
/// reader. A reader whose template set does not fit, or which names a screen this build cannot tell, is
/// left out of the session and logged.
/// </para>
/// </remarks>
internal sealed class AssistSession : IDisposable
{
    /// <summary>One template on a screen, loaded against the game's canvas.</summary>
    internal sealed class Anchor
    {
        public GameAssistAnchor    Spec;
        public AssistTemplate      Template;
    }

    /// <summary>A screen a reader may run on, with its templates lined up in the order they are matched.</summary>
    internal sealed class Screen
    {
        public string   Id;
        public Anchor[] Anchors;

        public long     Next;

        public bool     Probed;

        public long     ProbedSerial;

        /// <summary>The verdict at that serial.</summary>
        public bool     LastSeen;

        public bool     Told;
    }

    /// <summary>A running reader, and the screen it may run on.</summary>
    internal sealed class Slot
    {
        public IAssistReader   Reader;

        /// <summary>Index into <see cref="AssistSession.Screens"/>, or -1 for a reader with no screen of its own.</summary>
        public int             Screen = -1;

        public long            Next;
    }

    public GameManifest Game      { get; private set; }
    public GameAssistCanvas Canvas { get; private set; }
    public GameAssistChecked Checked { get; private set; }
    public Screen[]       Screens { get; private set; } = System.Array.Empty<Screen>();
    public Slot[]         Readers { get; private set; } = System.Array.Empty<Slot>();
    public ScreenPresence  Presence { get; private set; } = new ScreenPresence(0);
    public ScreenProbe     Probe     { get; } = new ScreenProbe();

    public IEnumerable<string> ReaderIds => Readers.Select(r => r.Reader.Id);

    /// <summary>
    /// Build a session for a game. <paramref name="create"/> builds a reader by name, and is passed in
    /// rather than looked up here; <paramref name="loadTemplate"/> is likewise passed in, and defaults to
    /// <see cref="AssistTemplate.Load"/>.
    /// </summary>
    public static AssistSession Build(GameManifest game, AssistReaderFactory create,
        Func<string, bool> isOn, Func<string, string, AssistTemplate>? loadTemplate = null)
    {
        loadTemplate ??= AssistTemplate.Load;
        var session = new AssistSession { Game = game };

        var assist = game?.Desktop?.Assist;
        // With no readers the session stays empty: no canvas, no screens, and Dispose has nothing
        // to do.
        if (assist?.Readers == null) return session;

        session.Canvas  = assist.Canvas;
        session.Checked = assist.Checked;

        var screens = new List<Screen>();
        var slots   = new List<Slot>();

        try
        {
            // Walked in name order, so the readers come out in the same order every time.
            foreach (var pair in assist.Readers.OrderBy(r => r.Key, System.StringComparer.Ordinal))
            {
                // A reader switched off is never built, so it holds nothing to dispose.
                if (!isOn(pair.Key)) continue;

                var reader  = create(game, pair.Key, pair.Value);
                if (reader == null)
                {
                    Logger.Log.Info($"In-game helper: this build has no reader for {game.Id}/{pair.Key}; it stays off.");
                    continue;
                }

                var slot = new Slot { Reader = reader };
                if (reader.Screen != null)
                {
                    // Readers naming the same screen share one Screen, so its templates are loaded
                    // once however many readers use it.
                    slot.Screen = screens.FindIndex(s => s.Id == reader.Screen);
                    if (slot.Screen < 0)
                    {
                        // Built on first use only, so a screen no switched-on reader needs is
                        // never loaded or checked.
                        var screen = BuildScreen(game, assist, reader.Screen, loadTemplate);
                        if (screen == null)
                        {
                            Logger.Log.Warn($"In-game helper: {game.Id}/{pair.Key} needs the screen \"{reader.Screen}\", which this build cannot tell; it stays off.");
                            // The reader was already built, so it is disposed here; it never
                            // reaches the slot list and the session would never dispose it.
                            reader.Dispose();
                            continue;
                        }
                        screens.Add(screen);
                        slot.Screen = screens.Count - 1;
                    }
                }
                slots.Add(slot);
            }
        }
        catch
        {
            // If create, isOn or a template load throws partway, the readers built so far belong
            // to no session yet, so they are disposed before the exception is rethrown.
            foreach (var slot in slots) slot.Reader.Dispose();
            throw;
        }

        session.Screens  = screens.ToArray();
        session.Readers  = slots.ToArray();
        // Sized to the screens that made it in, so every non-negative Slot.Screen is also a valid
        // index here.
        session.Presence = new ScreenPresence(session.Screens.Length);
        return session;
    }

    private static Screen BuildScreen(GameManifest game, GameAssist assist, string id,
        Func<string, string, AssistTemplate> loadTemplate)
    {
        // Missing and empty both mean this build cannot tell, so the game's readers built on it stay off.
        if (assist.Canvas == null || assist.Screens == null) return null;
        // A screen with no templates could never be matched, so it counts as one this build cannot
        // tell.
        if (!assist.Screens.TryGetValue(id, out var spec) || spec?.Anchors == null || spec.Anchors.Length == 0) return null;

        var anchors = new Anchor[spec.Anchors.Length];
        for (var i = 0; i < anchors.Length; i++)
        {
            var one = spec.Anchors[i];
            // A null entry in the list is not loaded; it fails the check below like a missing
            // template.
            var template = one == null ? null : loadTemplate(game.Id, one.Template);
            // A template that is missing, has a different measured size, or does not fit the canvas all
            // mean this build cannot tell, so the reader whose set this is stays off.
            if (template == null || template.Width != one.W || template.Height != one.H
                || !AssistGeometry.FitsCanvas(one, assist.Canvas))
                return null;
            // Kept in the manifest's order, which is the order they are matched in.
            anchors[i] = new Anchor { Spec = one, Template = template };
        }

        return new Screen { Id = id, Anchors = anchors };
    }

    public void Dispose()
    {
        // Disposes only the readers that made it into the session; readers left out were disposed
        // in Build.
        foreach (var slot in Readers) slot.Reader.Dispose();
    }
}
