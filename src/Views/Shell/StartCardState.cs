using System;
using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell
{
    public sealed class StartCardState
    {
        public StartCardKind Kind { get; init; }
        public StartCardAction Action { get; init; }
        public bool ShowOfflineNote { get; init; }          // a cached pack is serving an offline run
        public bool ShowCpuNote { get; init; }              // GPU OCR unavailable — reading/translating on the CPU engine
        public bool ShowProgress { get; init; }             // Downloading: the bar takes the detail slot
        public double Progress { get; init; }               // 0–1 when ShowProgress (clamped)
        public StartGate Gate { get; init; }                // the blocking gate when Kind == AutoStartBlocked
        public bool ShowRegionAutoSetNote { get; init; }    // the region note stacks under whatever the card says right now
        public bool RegionAdjusted { get; init; }           // ...and the region was just widened to the game's frame
        public RegionAutoFillNote RegionNote { get; init; } // which note (ignored when ShowRegionAutoSetNote is false)
        public AreaHold AreaHold { get; init; }
        public bool AreaAutomatic { get; init; }            // Automatic area mode
        public bool RegionAutoFailed { get; init; }         // Kind == AutoStartBlocked && Gate == Region, and the automatic measurement found no window area
    }

    public static class StartCardModel
    {
        /// <summary>The actions whose button carries the gradient style: Start and Stop.</summary>
        public static bool IsGradientAction(StartCardAction action) =>
            action is StartCardAction.Start or StartCardAction.Stop;

        /// <summary>Which session kinds still carry a "Set manually" command as a second fix: the two
        /// wrong-UI verdicts, and only outside Automatic mode.</summary>
        public static bool OffersAreaAsSecondFix(StartCardKind kind, bool areaAutomatic = false)
            => !areaAutomatic && kind is StartCardKind.SessionFullScreen or StartCardKind.SessionNoMatch;

        /// <summary>The tuning notes' available actions, keyed by the note itself: widening comes with a
        /// way back (keep my area), and the other notes come with a way forward (use the game's frame)
        /// or keeping the current area.</summary>
        public static (RegionNoteAction First, RegionNoteAction Second)? NoteActions(RegionAutoFillNote note)
            => note switch
            {
                RegionAutoFillNote.Adjusted => (RegionNoteAction.KeepWidened, RegionNoteAction.KeepExact),
                RegionAutoFillNote.Changed or RegionAutoFillNote.Mismatch => (RegionNoteAction.UseGameFrame, RegionNoteAction.KeepMine),
                _ => null,
            };

        private static bool HasKnownProblem(StartCardInputs i)
            => i.GameSwitchPending || (i.Offline && !i.PackOnDisk) || i.Reader is ReaderState.Failed or ReaderState.Unavailable || i.PackMissing;

        /// <summary>The session check a card kind stands for; non-session cards (problems, Translating)
        /// are None.</summary>
        public static SessionCheckKind SessionCheckOf(StartCardKind kind) => kind switch
        {
            StartCardKind.SessionFullScreen => SessionCheckKind.FullScreen,
            StartCardKind.SessionNoMatch => SessionCheckKind.NoMatch,
            StartCardKind.SessionNoDialogue => SessionCheckKind.NoDialogue,
            _ => SessionCheckKind.None,
        };

        public static bool IsTranslating(StartCardKind kind) => kind is StartCardKind.Translating or
            StartCardKind.SessionFullScreen or StartCardKind.SessionNoMatch or StartCardKind.SessionNoDialogue or
            StartCardKind.FirstLinesPending;

        public static StartCardState Compute(StartCardInputs i)
        {
            // The CPU note appears only once the reader is Ready; while it is starting or failed,
            // the card already says something else.
            var cpuNote = i.ReaderOnCpu && i.Reader == ReaderState.Ready;
            var offlineNote = i.Offline && i.PackOnDisk;
            var regionNote = i.RegionAutoFill is RegionAutoFillNote.Set or RegionAutoFillNote.Adjusted
                or RegionAutoFillNote.Changed or RegionAutoFillNote.Mismatch;
            var regionNoteAdjusted = i.RegionAutoFill == RegionAutoFillNote.Adjusted;
            var offerRegionNote = regionNote ? i.RegionAutoFill : RegionAutoFillNote.None;

            if (i.DeviceLimit)
            {
                return new StartCardState { Kind = StartCardKind.DeviceLimit, Action = StartCardAction.OpenAccount };
            }
            if (i.Translating)
            {
                // A known problem suppresses the session verdict, so it falls back to Translating
                // or FirstLinesPending with Stop.
                var evidence = HasKnownProblem(i) ? SessionCheckKind.None : i.SessionCheck;
                var (sessionKind, sessionAction) = evidence switch
                {
                    SessionCheckKind.FullScreen => (StartCardKind.SessionFullScreen, StartCardAction.OpenBorderlessGuide),
                    SessionCheckKind.NoMatch => (StartCardKind.SessionNoMatch, StartCardAction.OpenLanguageGuide),
                    SessionCheckKind.NoDialogue => (StartCardKind.SessionNoDialogue, StartCardAction.CheckArea),
                    _ => (i.FirstLineShown ? StartCardKind.Translating : StartCardKind.FirstLinesPending, StartCardAction.Stop),
                };
                // Automatic mode: there is no per-game region to fix — the next step is to wait or
                // switch the reader off, not Alt+drag.
                if (sessionKind == StartCardKind.SessionNoDialogue && i.AreaAutomatic)
                {
                    sessionAction = StartCardAction.Stop;
                }
                return new StartCardState
                {
                    Kind = sessionKind,
                    Action = sessionAction,
                    ShowOfflineNote = offlineNote,
                    ShowCpuNote = cpuNote,
                    ShowRegionAutoSetNote = regionNote && evidence == SessionCheckKind.None && i.AreaHold == AreaHold.None,
                    RegionAdjusted = regionNoteAdjusted,
                    RegionNote = offerRegionNote,
                    AreaHold = i.AreaHold,
                    AreaAutomatic = i.AreaAutomatic,
                };
            }
            // The order of these checks is the priority order: the first match wins. For example,
            // when offline without a pack and also downloading, the card shows Offline.
            if (i.GameSwitchPending)
            {
                return new StartCardState
                {
                    Kind = StartCardKind.GameSwitchPending,
                    Action = StartCardAction.RestartApp,
                };
            }
            if (i.Offline && !i.PackOnDisk)
            {
                return new StartCardState { Kind = StartCardKind.Offline, Action = StartCardAction.Retry };
            }
            if (i.Downloading)
            {
                return new StartCardState
                {
                    Kind = StartCardKind.Downloading,
                    ShowProgress = i.DownloadFraction is not null,
                    Progress = Math.Clamp(i.DownloadFraction ?? 0, 0, 1),
                };
            }
            if (i.Reader == ReaderState.Unavailable)
            {
                return new StartCardState { Kind = StartCardKind.ReaderUnavailable, Action = StartCardAction.RestartApp };
            }
            if (i.Reader == ReaderState.Failed)
            {
                return new StartCardState { Kind = StartCardKind.ReaderFailed, Action = StartCardAction.RetryReader };
            }
            if (i.PackMissing && i.PackComing)
            {
                return new StartCardState { Kind = StartCardKind.PackComing, Action = StartCardAction.None, ShowOfflineNote = offlineNote };
            }
            if (i.PackMissing)
            {
                return new StartCardState { Kind = StartCardKind.PackMissing, Action = StartCardAction.OpenPacks, ShowOfflineNote = offlineNote };
            }
            if (i.IndexBuilding)
            {
                return new StartCardState { Kind = StartCardKind.BuildingIndex, ShowOfflineNote = offlineNote };
            }
            if (i.Reader == ReaderState.Unknown)
            {
                return new StartCardState { Kind = StartCardKind.StartingReader, ShowOfflineNote = offlineNote };
            }
            // GameRunning counts as not blocked. The card waits for the game or offers Start
            // instead of showing a gate.
            switch (i.AutoStartBlockedBy)
            {
                case StartGate.None:
                case StartGate.GameRunning:
                    if (i.WaitingForGame)
                    {
                        return new StartCardState { Kind = StartCardKind.WaitingForGame, Action = StartCardAction.StartAnyway, ShowOfflineNote = offlineNote, ShowCpuNote = cpuNote, ShowRegionAutoSetNote = regionNote, RegionAdjusted = regionNoteAdjusted, RegionNote = offerRegionNote };
                    }
                    return new StartCardState { Kind = StartCardKind.Stopped, Action = StartCardAction.Start, ShowOfflineNote = offlineNote, ShowCpuNote = cpuNote, ShowRegionAutoSetNote = regionNote, RegionAdjusted = regionNoteAdjusted, RegionNote = offerRegionNote };
            }
            // The blocked-auto-start card carries the same region note; a failed automatic region
            // measurement is explained on the card itself.
            return new StartCardState
            {
                Kind = StartCardKind.AutoStartBlocked,
                Action = StartCardAction.ResolveGate,
                Gate = i.AutoStartBlockedBy,
                ShowOfflineNote = offlineNote,
                ShowCpuNote = cpuNote,
                ShowRegionAutoSetNote = regionNote,
                RegionAdjusted = regionNoteAdjusted,
                RegionNote = offerRegionNote,
                RegionAutoFailed = i.AutoStartBlockedBy == StartGate.Region && i.RegionAutoFill == RegionAutoFillNote.Failed,
            };
        }
    }
}
