using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using GI_Subtitles.Services.Capture;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// Drives the in-game helper on the capture tick: decides which screens and
/// readers are due, copies their regions out of the last captured frame in one
/// go, and hands that copy to the thread pool.
///
/// <see cref="OnCaptureTick"/> runs on the UI thread and only plans and copies;
/// <see cref="IThreadPoolWorkItem.Execute"/> does the matching and reading off
/// the UI thread.  One look is in flight at a time.  When the capturer does not
/// hold its own frame, looks are rationed to one planned item per look and
/// spaced by <see cref="RationMsPerRectangle"/> per copied region.
/// </summary>
public sealed class AssistWatch : IThreadPoolWorkItem, IDisposable
{
    /// <summary>
    /// A screen probe, and a screen-bound reader's rejected area, wait this long before being
    /// looked at again.
    /// </summary>
    public const int ProbeMs = 1000;
    public const int RationMsPerRectangle = 1000;
    /// <summary>
    /// Wait used when there is no session or it has no readers, and the fallback when no wait is
    /// pending at all.
    /// </summary>
    public const int NoReaderRecheckMs = 5000;

    /// <summary>
    /// How long to wait after a failed tick, or when the game is not on the
    /// captured output.
    /// </summary>
    public const int QuietMs = 60000;

    /// <summary>When a copy fails for any other reason, the look is taken again soon.</summary>
    public const int RetryMs = 1000;

    /// <summary>
    /// Share of an anchor's threshold at or above which a missed probe is saved
    /// as a sample picture.
    /// </summary>
    public const double NearMissShare = 0.8;

    /// <summary>
    /// Cost figures are logged and restarted once this much time has passed since the period began,
    /// checked only at the end of a look.
    /// </summary>
    private static readonly TimeSpan CostEvery = TimeSpan.FromMinutes(10);

    private readonly IAssistHost _host;
    private readonly AssistReaderFactory _create;
    private readonly Func<string, bool> _isOn;
    private readonly AssistStore _store;
    private readonly Func<string, Games.GameManifest> _findGame;
    private readonly Func<IReadOnlyList<Games.GameManifest>> _listedGames;
    private readonly Func<long> _clock;
    private readonly Action<Action> _background;
    private readonly Action<IThreadPoolWorkItem> _queue;
    private readonly Func<string, string, AssistTemplate> _loadTemplate;
    private readonly AssistLineReader _timedReader;

    /// <summary>
    /// Volatile because Dispose and the settings write it while IsOn may be read from another
    /// thread.
    /// </summary>
    private volatile bool _on;
    private string? _onSignature;
    /// <summary>
    /// Cleared only by the posted completion of Prepare, so a build that fails still releases the
    /// tick.
    /// </summary>
    private bool _preparing;  // build in flight; every tick before it lands returns here
    private string? _gameKey;
    private AssistSession? _session;

    private readonly List<Item> _plan = new();
    private readonly Common.ThrottledLogger _failureLog = new(TimeSpan.FromMinutes(10));
    private Rectangle[] _regions = new Rectangle[8];
    /// <summary>
    /// One while a posted look owns the buffer and the look fields; the tick skips until the pool
    /// item writes it back to zero.
    /// </summary>
    private int _busy;
    private long _nextLook;
    private long _rationedUntil;
    private int _rationCursor;
    private int _regionCount;

    // The one copy the posted item owns: its bytes, the session and host facts
    // captured before anything is posted from them.
    private byte[]? _buffer;
    private AssistSession? _lookSession;
    private Rectangle _client;
    private long _capturedTick;
    private long _freshMs;
    /// <summary>
    /// Compared against FrameSerial on the next tick so a screen is not matched twice on the same
    /// frame.
    /// </summary>
    private long _lookSerial;     // the frame's serial, for each screen's last probe
    private DateTimeOffset _capturedAt;
    private AssistLineReader? _lineReader;
    private bool _saveSamples;

    /// <summary>
    /// Reset per look and filled by ReadLineTimed, so a look's own time can exclude the time spent
    /// reading text.
    /// </summary>
    private long _readTicks;       // the part of a look that was reading
    private int _readsInLook;

    private long _copyTicks;
    private long _worstCopyTicks;
    private int _copies;
    private int _looks;
    private int _reads;
    private int _probes;
    private long _lookTicks;
    private long _worstLookTicks;
    private long _readTicksTotal;
    private long _probeTicks;
    private long _worstProbeTicks;
    private long _costFrom;
    private string? _lastCost;

    public IAssistHost Host => _host;

    public event Action<AssistReading>? Read;
    
    public AssistWatch(IAssistHost host, AssistReaderFactory create, Func<string, bool> isOn,
        AssistStore? store, Func<string, Games.GameManifest?> findGame, Func<IReadOnlyList<Games.GameManifest>> listedGames,
        Func<long>? clock = null, Action<Action>? background = null, Action<IThreadPoolWorkItem>? queue = null,
        Func<string, string, AssistTemplate?>? loadTemplate = null)
    {
        // Only this dependency may be null; it is passed straight to AssistSession.Build.
        _loadTemplate = loadTemplate;
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _isOn = isOn ?? throw new ArgumentNullException(nameof(isOn));
        _store = store;
        _findGame = findGame ?? throw new ArgumentNullException(nameof(findGame));
        _listedGames = listedGames ?? throw new ArgumentNullException(nameof(listedGames));
        // Default clock is the millisecond tick count, so every due time and wait in this class is
        // in milliseconds.
        _clock = clock ?? (() => Environment.TickCount64);
        _background = background ?? (work => Task.Run(work));
        // UnsafeQueueUserWorkItem does not flow the execution context; this instance is the work
        // item itself, which is why only one look may be in flight.
        _queue = queue ?? (item => ThreadPool.UnsafeQueueUserWorkItem(item, preferLocal: false));
        // One delegate for every look; it times the line reader captured for that look.
        _timedReader = new AssistLineReader(ReadLineTimed);

        // Computes the first signature so IsOn is already right before any tick.
        SettingsChanged();
    }

    /// <summary>True while the settings switch on at least one reader.</summary>
    public bool IsOn => _on;
    
    /// <summary>
    /// Settings changed: recompute which readers are switched on.  When that
    /// set changes, the session is built again on the next tick and the scan
    /// wakes at once.
    /// </summary>
    public void SettingsChanged()
    {
        // The signature lists every switched-on reader as "game/reader", e.g.
        // "gi/dialog,gi/quest"; an empty string means nothing is on.
        string signature = string.Join(",",
            _listedGames().Where(g => g.Desktop?.Assist?.Readers != null)
                .SelectMany(g => g.Desktop.Assist.Readers.Keys.Where(_isOn).Select(id => g.Id + "/" + id)));

        if (signature == _onSignature)
            return;   // settings raise this on every change; most scans are no-ops
        _onSignature = signature;
        _gameKey = null;   // build again: the settings, not the game, may have changed
        _nextLook = 0;     // readers switched on must be seen, even this running
        _on = signature.Length > 0;
    }

    /// <summary>
    /// The tick: look where the settings say something may be, copy what is
    /// needed, post one item.
    /// </summary>
    public void OnCaptureTick()
    {
        if (!_on)
            return;

        // All three guards must hold: not before the planned wake, no build running, and the
        // previous look finished.
        long now = _clock();
        if (now < _nextLook || _preparing || Volatile.Read(ref _busy) != 0)
            return;

        try
        {
            PlanAndCopy(now);
        }
        catch (Exception ex)
        {
            // The tick must not throw on the UI thread; the next wake-up
            // tries again from clean state.
            _nextLook = now + QuietMs;
            if (_failureLog.ShouldLog("tick", out int suppressed))
                Common.Logger.Log.Warn("In-game helper: the look on the capture tick failed: "
                    + ex.GetType().Name + ": " + ex.Message + _failureLog.SuppressionSuffix(suppressed));
        }
    }

    private void PlanAndCopy(long now)
    {
        string? key = _host.SelectedGame;
        if (!string.Equals(key, _gameKey, StringComparison.Ordinal))
        {
            // The first tick after a game change only starts the build; looking resumes once the
            // session is posted back.
            Prepare(key);
            return;
        }

        AssistSession? session = _session;
        if (session == null || session.Readers.Length == 0)
        {
            _nextLook = now + NoReaderRecheckMs;
            return;
        }
        if (!AnythingDue(session, now))
        {
            _nextLook = Soonest(session, now);
            return;
        }

        var capture = _host.Capture;
        if (capture == null || !_host.TryGetGameClient(out Rectangle client))
        {
            _nextLook = now + ProbeMs;
            return;
        }

        // A capturer that does not hold its own frame is asked for copies
        // sparingly.
        bool ration = !capture.HoldsFrame;
        if (ration && now < _rationedUntil)
        {
            _nextLook = _rationedUntil;
            return;
        }

        // Canvas-placed anchors only make sense when the client size matches the checked size;
        // otherwise screens are marked absent.
        bool live = session.Canvas != null && AssistGeometry.IsChecked(session.Checked, client.Size);
        IReadOnlyList<Rectangle> own = _host.OwnWindowAreas();
        _plan.Clear();
        _regionCount = 0;
        // Read before any copy so each probe result is filed against the frame that was actually
        // copied.
        long serial = _host.FrameSerial;   // the frame every match below is about

        // SCREENS.  A screen is probed when it is due itself or when one of
        // its readers is due while it is present.
        for (int i = 0; i < session.Screens.Length; i++)
        {
            var screen = session.Screens[i];
            // Told marks screens whose answer for this frame is known or about to be; screen-bound
            // readers are planned only under a told screen.
            screen.Told = false;
            if (now < screen.Next && !ReaderDueOn(session, i, now))
                continue;
            if (!live)
            {
                screen.Next = now + ProbeMs;
                session.Presence.Observe(i, false);
                continue;
            }
            // Rationed capture does not probe screens at all, so screens count as absent and their
            // readers stay idle.
            if (ration)
            {
                screen.Next = now + ProbeMs;
                session.Presence.Observe(i, false);
                continue;
            }

            // A frame this screen was already probed on is not copied again:
            // the earlier answer stands.
            if (screen.Probed && screen.ProbedSerial == serial)
            {
                screen.Next = now + ProbeMs;
                session.Presence.Repeat(i);
                screen.Told = true;
                continue;
            }

            // Every anchor must be placeable and clear of our own windows,
            // or the screen is not looked at this time.
            int first = _regionCount;
            bool placed = true;
            foreach (var anchor in screen.Anchors)
            {
                // ScreenProbe.Slack is passed to TryPlace as is; any anchor over our own windows skips the
                // whole screen, since a covered anchor cannot match.
                if (!AssistGeometry.TryPlace(anchor.Spec, session.Canvas, client, ScreenProbe.Slack, out Rectangle anchorArea) || Touches(anchorArea, own))
                {
                    placed = false;
                    break;
                }
                AddRegion(anchorArea);
            }
            if (!placed)
            {
                // Drops the regions this screen already added, so the region list stays aligned
                // with the plan.
                _regionCount = first;
                screen.Next = now + ProbeMs;
                continue;
            }
            _plan.Add(new Item { IsScreen = true, Index = i, FirstRegion = first, Regions = _regionCount - first });
            screen.Told = true;
        }

        // READERS.  A reader on a screen is looked at only while that screen
        // is present and is being probed on this same frame.
        for (int i = 0; i < session.Readers.Length; i++)
        {
            var slot = session.Readers[i];
            if (now < slot.Next)
                continue;
            if (slot.Screen >= 0 && !session.Presence.IsPresent(slot.Screen))
                continue;
            var area = slot.Reader.Area(client, live);
            if ((slot.Screen >= 0 && !session.Screens[slot.Screen].Told)
                || area.Width <= 0 || area.Height <= 0 || (!slot.Reader.BlacksOutOwnWindows && Touches(area, own)))
            {
                // A skipped reader still waits a full period, e.g. 3 seconds gives 3000 ms, so a
                // reader that cannot be placed does not retry every tick.
                slot.Next = now + slot.Reader.PeriodSeconds * 1000L;
                continue;
            }
            _plan.Add(new Item { IsScreen = false, Index = i, FirstRegion = _regionCount, Regions = 1 });
            AddRegion(area);
        }

        if (_plan.Count == 0)
        {
            _nextLook = Soonest(session, now);
            return;
        }

        // Rationed: one planned item per copy, taken in turn.
        if (ration && _plan.Count > 1)
        {
            // The cursor only grows, so each rationed copy takes the next item in turn; the chosen
            // regions move to the start of the array.
            var pick = _plan[_rationCursor++ % _plan.Count];
            Array.Copy(_regions, pick.FirstRegion, _regions, 0, pick.Regions);
            pick.FirstRegion = 0;
            _regionCount = pick.Regions;
            _plan.Clear();
            _plan.Add(pick);
        }

        // Wakes, armed before anything is posted.  The shortest wait is also
        // how long the copy stays fresh.
        long soonest = long.MaxValue;
        foreach (var item in _plan)
        {
            if (item.IsScreen)
            {
                session.Screens[item.Index].Next = now + ProbeMs;
                // Probes always wait ProbeMs, so with any screen in the plan a look stays fresh
                // for at most 1000 ms.
                soonest = Math.Min(soonest, ProbeMs);
            }
            else
            {
                long wait = session.Readers[item.Index].Reader.PeriodSeconds * 1000L;
                session.Readers[item.Index].Next = now + wait;
                soonest = Math.Min(soonest, wait);
            }
        }
        if (ration)
            _rationedUntil = now + (long)RationMsPerRectangle * _regionCount;

        ReadOnlySpan<Rectangle> regions = _regions.AsSpan(0, _regionCount);
        // The rented array may be longer than asked; only the bytes for these regions are filled
        // and read.
        byte[]? buffer = ArrayPool<byte>.Shared.Rent(FrameRegions.BytesFor(regions));
        bool posted = false;
        try
        {
            long copyStarted = Stopwatch.GetTimestamp();
            FrameCopy result = capture.TryCopyFromLastFrame(regions, buffer);
            if (result != FrameCopy.Copied)
            {
                // Off-output means the game is elsewhere, so wait a minute; any other failure
                // retries after a second.
                _nextLook = now + (result == FrameCopy.OutsideOutput ? QuietMs : RetryMs);
                if (result == FrameCopy.OutsideOutput && Common.Logger.IsDebugEnabled)
                    Common.Logger.Log.Debug("In-game helper: the game is not on the captured screen; looking again in a minute.");
                return;
            }

            // Blanked now rather than in the posted item, so this token's
            // buffer leaves the UI thread settled.
            BlackOutOwnWindows(session, buffer, own);

            long copyTicks = Stopwatch.GetTimestamp() - copyStarted;
            _copyTicks += copyTicks;
            _copies++;
            if (copyTicks > _worstCopyTicks) _worstCopyTicks = copyTicks;

            // Every look field is set before _busy and the queue call, so the pool item sees one
            // consistent snapshot.
            _buffer = buffer;
            _lookSession = session;
            _client = client;
            _capturedTick = now;
            _lookSerial = serial;
            _freshMs = soonest;
            _capturedAt = DateTimeOffset.UtcNow;
            _lineReader = _host.LineReader;
            _saveSamples = AssistSettings.SaveSamples;
            Volatile.Write(ref _busy, 1);
            try
            {
                _queue(this);
                posted = true;
            }
            catch
            {
                // If queueing throws, the busy flag is released here and the finally returns the
                // buffer.
                Volatile.Write(ref _busy, 0);
                throw;
            }
            // Planned from the due times just armed above, so the next wake is the earliest of
            // them.
            _nextLook = Soonest(session, now);
        }
        finally
        {
            // Nothing was posted, so the buffer still belongs here and goes back to the pool; once
            // posted, Execute returns it.
            if (!posted)
            {
                _buffer = null;
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
    
    private static bool ReaderDueOn(AssistSession s, int screen, long now)
    {
        if (!s.Presence.IsPresent(screen))
            return false;
        foreach (var slot in s.Readers)
            if (slot.Screen == screen && now >= slot.Next)
                return true;
        return false;
    }

    // A reader is due only when it has no screen or its screen is present;
    // a screen probe is due on its own time.
    private static bool AnythingDue(AssistSession s, long now)
    {
        foreach (var screen in s.Screens)
            if (now >= screen.Next)
                return true;
        foreach (var slot in s.Readers)
            if (now >= slot.Next && (slot.Screen < 0 || s.Presence.IsPresent(slot.Screen)))
                return true;
        return false;
    }

    // Earliest next job among the waits that can actually fire now: a reader
    // on an absent screen is skipped the same way, or its stale wait pins the
    // earliest job in the past and spins the scan until the screen is back.
    private static long Soonest(AssistSession s, long now)
    {
        long soonest = long.MaxValue;
        foreach (var screen in s.Screens)
            soonest = Math.Min(soonest, screen.Next);
        foreach (var slot in s.Readers)
            if (slot.Screen < 0 || s.Presence.IsPresent(slot.Screen))
                soonest = Math.Min(soonest, slot.Next);
        // Never earlier than one millisecond ahead, so a past due time cannot make the scan spin
        // on the same instant.
        return soonest == long.MaxValue ? now + NoReaderRecheckMs : Math.Max(soonest, now + 1);
    }

    // Adds a region to this look's list, growing the array when it is full.
    private void AddRegion(Rectangle region)
    {
        if (_regionCount == _regions.Length)
            Array.Resize(ref _regions, _regions.Length * 2);
        _regions[_regionCount++] = region;
    }

    // Whether an area overlaps any of our own windows.
    private static bool Touches(Rectangle area, IReadOnlyList<Rectangle> own)
    {
        for (int i = 0; i < own.Count; i++)
            if (area.IntersectsWith(own[i]))
                return true;
        return false;
    }

    // Paints our own windows black (opaque) inside the regions of readers that
    // ask for it; every other region is passed over untouched.
    private void BlackOutOwnWindows(AssistSession s, byte[] buffer, IReadOnlyList<Rectangle> own)
    {
        if (own.Count == 0)
            return;
        int start = 0;
        foreach (var item in _plan)
        {
            bool blackOut = !item.IsScreen && s.Readers[item.Index].Reader.BlacksOutOwnWindows;
            for (int k = 0; k < item.Regions; k++)
            {
                var region = _regions[item.FirstRegion + k];
                for (int j = 0; blackOut && j < own.Count; j++)
                {
                    var hit = Rectangle.Intersect(region, own[j]);
                    if (hit.Width <= 0 || hit.Height <= 0)
                        continue;
                    for (int y = hit.Top; y < hit.Bottom; y++)
                    {
                        // Regions are packed back to back at 4 bytes per pixel; the offset is the
                        // hit's row and column inside this region.
                        var row = buffer.AsSpan(start + ((y - region.Top) * region.Width + hit.Left - region.Left) * FrameRegions.BytesPerPixel,
                            hit.Width * FrameRegions.BytesPerPixel);
                        row.Clear();               // B,G,R = 0, A = 0
                        // Alpha is set to 255 so the blanked pixels are opaque black.
                        for (int b = 3; b < row.Length; b += FrameRegions.BytesPerPixel)
                            row[b] = 255;
                    }
                }
                // Advances past every region, including those not blanked, to keep the offset in
                // step with the packed buffer.
                start += FrameRegions.BytesFor(region);
            }
        }
    }
    
    /// <summary>
    /// The game changed (or the helper just turned on): on the background,
    /// dispose the current session and build the new game's.  Nothing is
    /// looked at until the build lands.
    /// </summary>
    private void Prepare(string? gameKey)
    {
        // Taken on the UI thread; the old session is disposed in the background.
        AssistSession? retired = _session;
        _session = null;
        // Set before the build so further ticks see the key as current and do not start a second
        // build.
        _gameKey = gameKey;      // captured: a tick may land while the build runs
        _preparing = true;

        _background(() =>
        {
            AssistSession? built = null;
            try
            {
                retired?.Dispose();
                // The old session is disposed before the new one is built, so they are never both
                // alive.
                built = AssistSession.Build(_findGame(gameKey!), _create, _isOn, _loadTemplate);
            }
            catch (Exception ex)
            {
                built?.Dispose();
                built = null;
                Common.Logger.Log.Warn($"In-game helper: not ready for {gameKey}: {ex.GetType().Name}: {ex.Message}");
            }

            AssistSession? ready = built;
            // The session is swapped in on the UI thread, where the tick reads it; if posting
            // fails nobody else owns the build.
            if (!_host.Post(() =>
                {
                    _session = ready;
                    _costFrom = _clock();
                    _preparing = false;
                    if (ready == null || ready.Readers.Length == 0)
                        return;   // nothing to look at
                    _store?.SessionStarted(ready.Game.GameId, ready.ReaderIds);
                    Common.Logger.Log.Info($"In-game helper ready for {ready.Game.Id}: " + string.Join(", ", ready.ReaderIds)
                        + (ready.Screens.Length != 0 ? $"; {ready.Screens.Length} screen(s) probed once a second" : "")
                        + ", while subtitles run.");
                }))
                ready?.Dispose();   // dispatcher gone: nobody will take the session
        });
    }

    /// <summary>
    /// The posted item: the prepared look, on the thread pool.  Matching and
    /// reading, sent back as what was read.
    /// </summary>
    unsafe void IThreadPoolWorkItem.Execute()
    {
        byte[] buffer = _buffer!;
        AssistSession session = _lookSession!;
        try
        {
            // A copy older than the shortest wait it was planned with is dropped unread, e.g. past
            // 1000 ms when a screen was in it.
            if (_clock() - _capturedTick > _freshMs)
                return;   // the look is older than looks are fresh for: spend nothing on it
            fixed (byte* pixels = buffer)
            {
                int offset = 0;
                int region = 0;
                foreach (var item in _plan)
                {
                    if (item.IsScreen)
                        ProbeScreen(session, item, pixels, ref offset, ref region);
                    else
                    {
                        var slot = session.Readers[item.Index];
                        // A reader whose screen was not seen on this frame
                        // skips its region.
                        if (slot.Screen >= 0
                            && (!session.Presence.IsPresent(slot.Screen) || !session.Screens[slot.Screen].LastSeen))
                        {
                            // A skipped reader must still advance the offset and region index, or
                            // every later item reads the wrong bytes.
                            offset += FrameRegions.BytesFor(_regions[region++]);
                            continue;
                        }
                        LookWith(session, slot.Reader, pixels, ref offset, ref region);
                    }
                }
            }

            if (_clock() - _costFrom >= (long)CostEvery.TotalMilliseconds)
                LogCost();
        }
        catch (Exception ex)
        {
            // Raised off the UI thread: logged here and swallowed — a throw
            // from a pool item is unobserved and tears the process down.
            if (_failureLog.ShouldLog(ex.GetType().Name, out int suppressed))
                Common.Logger.Log.Warn("In-game helper: a look failed: " + ex.GetType().Name + ": " + ex.Message
                    + _failureLog.SuppressionSuffix(suppressed));
        }
        finally
        {
            // Cleared before _busy is released, so the next tick's snapshot is never overwritten
            // by this one's cleanup.
            _buffer = null;
            _lookSession = null;
            _lineReader = null;
            ArrayPool<byte>.Shared.Return(buffer);
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// One screen's probe: every region must reach its anchor's threshold for
    /// the screen to be seen.  A near miss is saved as a sample picture when
    /// samples are on.  The result is recorded against the frame's serial.
    /// </summary>
    private unsafe void ProbeScreen(AssistSession s, Item item, byte* pixels, ref int offset, ref int region)
    {
        long start = Stopwatch.GetTimestamp();
        var screen = s.Screens[item.Index];
        bool seen = true;
        for (int k = 0; k < item.Regions; k++)
        {
            var area = _regions[region];
            int bytes = FrameRegions.BytesFor(area);
            var anchor = screen.Anchors[k];
            double score = s.Probe.Match(anchor.Template, new ReadOnlySpan<byte>(pixels + offset, bytes), area.Width, area.Height);
            // One failed anchor decides the screen is not seen, but the loop goes on so the
            // offsets stay aligned.
            if (score < anchor.Spec.Threshold)
            {
                seen = false;
                // For example, with threshold 0.9 a score from 0.72 up to just under 0.9 is saved
                // when samples are on.
                if (_saveSamples && score >= anchor.Spec.Threshold * NearMissShare)
                    SaveAnchorSample(s, screen, anchor, score, new AssistPixels((nint)(pixels + offset), area.Width, area.Height));
            }
            offset += bytes;
            region++;
        }
        s.Presence.Observe(item.Index, seen);
        screen.Probed = true;
        screen.ProbedSerial = _lookSerial;
        screen.LastSeen = seen;

        long taken = Stopwatch.GetTimestamp() - start;
        _probes++;
        _probeTicks += taken;
        if (taken > _worstProbeTicks) _worstProbeTicks = taken;
    }

    private void SaveAnchorSample(AssistSession s, AssistSession.Screen screen, AssistSession.Anchor anchor,
        double score, AssistPixels patch)
    {
        try
        {
            var keeper = new AssistSampleSaver(AssistSampleSaver.FolderFor(s.Game.GameId),
                AssistSettings.SampleLimit, AssistSettings.SampleBytes);
            using var mat = patch.AsMat();
            // Score is saved as two digits of hundredths, e.g. 0.85 becomes "85".
            keeper.Save(mat, "near-" + screen.Id + "-" + anchor.Spec.Template + "-"
                + (score * 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                _capturedAt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_failureLog.ShouldLog("save", out int suppressed))
                Common.Logger.Log.Warn("In-game helper: a sample picture was not saved: " + ex.Message);
        }
    }

    /// <summary>One reader's look at its region, with its text reads timed apart.</summary>
    private unsafe void LookWith(AssistSession s, IAssistReader reader, byte* pixels, ref int offset, ref int region)
    {
        var area = _regions[region++];
        var pixelsOfRegion = new AssistPixels((nint)(pixels + offset), area.Width, area.Height);
        offset += FrameRegions.BytesFor(area);

        _readTicks = 0;
        _readsInLook = 0;
        long start = Stopwatch.GetTimestamp();
        var reading = reader.Look(pixelsOfRegion, _client.Size, _capturedAt,
            _lineReader == null ? null : _timedReader);
        // Time spent in text reads is taken out, so look and read costs are reported apart.
        long taken = Stopwatch.GetTimestamp() - start - _readTicks;
        _looks++;
        _lookTicks += taken;
        if (taken > _worstLookTicks) _worstLookTicks = taken;
        _reads += _readsInLook;
        _readTicksTotal += _readTicks;

        if (reading.Outcome == AssistOutcome.Read)
        {
            _store?.MarkSeen(s.Game.GameId, reader.Id, reading.At);   // records when this reader last read
            // Marshalled because Read subscribers run on the UI thread; the reading is captured by
            // the lambda.
            _host.Post(() => Read?.Invoke(reading));                  // subscribers live on the UI thread
        }
        else if (reading.Outcome == AssistOutcome.Refused && Common.Logger.IsDebugEnabled)
            Common.Logger.Log.Debug($"In-game helper: {s.Game.Id}/{reader.Id} refused a read ({reading.Refusal}).");
    }

    /// <summary>
    /// The text reads made during this pool item, timed apart from the look.
    /// Used only through <see cref="LookWith"/>, on the worker thread.
    /// </summary>
    private bool ReadLineTimed(OpenCvSharp.Mat line, out string text, out float score)
    {
        long start = Stopwatch.GetTimestamp();
        bool found = _lineReader!(line, out text, out score);
        if (found)
        {
            // Only successful reads are timed and counted; time spent on a failed read stays in
            // the look time.
            _readTicks += Stopwatch.GetTimestamp() - start;
            _readsInLook++;
        }
        return found;
    }

    /// <summary>
    /// Logs and keeps one line of cost figures for the period just ended,
    /// then starts a new period.
    /// </summary>
    private void LogCost()
    {
        if (_looks > 0 || _probes > 0)
        {
            double ms = 1000.0 / Stopwatch.Frequency;
            // Avoids division by zero when probes or looks ran with no copy counted.
            int copies = Math.Max(1, _copies);
            _lastCost = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{_copies} copies on the capture tick, "
+ $"{_copyTicks * ms / copies:0.00} ms each (worst {_worstCopyTicks * ms:0.00}); "
+ $"{_looks} reader looks off the UI thread, "
+ $"{(_looks > 0 ? _lookTicks * ms / _looks : 0):0.0} ms each (worst {_worstLookTicks * ms:0.0}); "
+ $"{_reads} text reads, {(_reads > 0 ? _readTicksTotal * ms / _reads : 0.0):0.0} ms each; "
+ $"{_probes} screen probes, {(_probes > 0 ? _probeTicks * ms / _probes : 0.0):0.000} ms each (worst {_worstProbeTicks * ms:0.000}).");
            Common.Logger.Log.Info("In-game helper cost: " + _lastCost);
        }
        _copies = 0;
        _copyTicks = _worstCopyTicks = 0;
        _looks = _reads = _probes = 0;
        _lookTicks = _worstLookTicks = _readTicksTotal = _probeTicks = _worstProbeTicks = 0;
        _costFrom = _clock();
    }

    /// <summary>
    /// What is configured and when each reader was last seen: the in-game
    /// helper's row in the notification's Log window.  Just "off" when the
    /// helper is off.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string> { _on ? "on (" + _onSignature + ")" : "off" };
        if (_store != null)
            foreach (var game in _listedGames().Where(g => g.Desktop?.Assist?.Readers != null))
                foreach (var entry in _store.Health(game.GameId))
                    parts.Add(game.Id + "/" + entry.ReaderId + ": last read "
                        + (entry.LastSeenUtc?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "never")
                        + ", " + "not seen for "
                        + entry.SessionsSinceSeen + " session(s)");
        if (_lastCost != null)
            parts.Add("last cost: " + _lastCost);
        return string.Join("; ", parts);
    }

    public void Dispose()
    {
        _on = false;
        // A look in flight still uses the readers, so they are let go once it has ended.
        SpinWait.SpinUntil(() => Volatile.Read(ref _busy) == 0, 1000);
        _session?.Dispose();
        _session = null;
    }
    
    private struct Item
    {
        public bool IsScreen;
        public int Index;
        public int FirstRegion;
        public int Regions;
    }
}
