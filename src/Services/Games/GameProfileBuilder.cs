/*
 * Builds a GameRegionProfile from a parsed GameManifest by copying its identity, detection,
 * desktop dialogue and answer regions, pacing, session-check and vision settings. The desktop
 * block is required. Missing detection lists become empty arrays, missing pacing values stay null,
 * and an empty alias array becomes null. Each call creates a new profile and keeps no state.
 */
using System;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.Games;

public static class GameProfileBuilder
{
    public static GameRegionProfile Build(GameManifest m)
    {
        // The dialogue and answer regions are read from the desktop block, so a manifest without
        // one is rejected with its Id in the message.
        var d = m.Desktop
            ?? throw new ArgumentException($"{m.Id}: no desktop block", nameof(m));
        var p = new GameRegionProfile
        {
            GameId = m.GameId,
            DisplayName = m.Name,

            Aliases = m.Aliases is { Length: > 0 } ? m.Aliases : null,

            ProcessNames = m.Detect?.ProcessNames ?? [],
            WindowTitles = m.Detect?.WindowTitles ?? [],
            RequiresWindowTitle = m.Detect?.RequireTitle ?? false,

            DialogueXPct = d.Dialogue.X,
            DialogueYPct = d.Dialogue.Y,
            DialogueWPct = d.Dialogue.W,
            DialogueHPct = d.Dialogue.H,
            DialogueText = d.Dialogue.Text is { } t
                ? new RegionFraction(t.X, t.Y, t.W, t.H)
                : null,
            AnswerXPct = d.Answer.X,
            AnswerYPct = d.Answer.Y,
            AnswerWPct = d.Answer.W,
            AnswerHPct = d.Answer.H,

            OcrIntervalMs = d.Pacing?.OcrIntervalMs,
            StabilityWindowFrames = d.Pacing?.StabilityWindowFrames,
            StableFramesChain = d.Pacing?.StableFramesChain,
            StableFramesDefault = d.Pacing?.StableFramesDefault,
            ForceOcrAfterSeconds = d.Pacing?.ForceOcrAfterSeconds,
        };

        // Per-game session-check thresholds; negative values clamp to 0.
        if (d.SessionCheck is { } sc)
        {
            // A value absent from the manifest leaves the profile's property as initialized.
            if (sc.BlackSeconds is { } b) p.CheckBlackSeconds = Math.Max(0, b);
            if (sc.UnmatchedReads is { } u) p.CheckUnmatchedReads = Math.Max(0, u);
            if (sc.QuietSeconds is { } q) p.CheckQuietSeconds = Math.Max(0, q);
        }

        // Without a vision block, every vision setting keeps the profile's initial value.
        if (d.Vision is not { } v) return p;

        // Any classifier string sets both flags, so an unrecognized name like "foo" clears both. A
        // null classifier leaves them as initialized.
        if (v.Classifier is not null)
        {
            p.UsesGeometryClassifier = v.Classifier == "geometry";
            p.UsesSpeakerRowClassifier = v.Classifier == "speaker-row";
        }
        // Each vision switch overrides the profile only when the manifest sets it.
        if (v.StripsSpeakerNameDecoration is { } s) p.StripsSpeakerNameDecoration = s;
        if (v.SubtitlePadVertical is { } pv) p.SubtitlePadVertical = pv;
        if (v.OcrJunkFilter is { } f) p.FiltersOcrJunk = f;
        if (v.SideRowFilter is { } sr) p.DropsSideRows = sr;
        if (v.DialogueEvidence is { } de) p.RequiresDialogueEvidence = de;
        if (v.FadedReadFilter is { } fr) p.RejectsFadedReads = fr;
        return p;
    }
}
