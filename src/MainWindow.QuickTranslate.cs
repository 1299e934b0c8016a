using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.OCR;
using GI_Subtitles.Services.QuickTranslate;
using GI_Subtitles.Services.Translation;
using GI_Subtitles.Views;
using GI_Subtitles.Views.Shell;
using OpenCvSharp.Extensions;
using PaddleOCRSharp;
using static GI_Subtitles.Common.Logger;
using Rectangle = System.Drawing.Rectangle;

namespace GI_Subtitles;

/// <summary>
/// Quick translate (the 9005 shortcut): any part of the screen is read with the loop's engine and each
/// line shown with its translation in <see cref="QuickTranslatePopup"/>, with the card of the character
/// the text names.
/// </summary>
public partial class MainWindow
{
    private QuickTranslatePopup? _quick;

    /// <summary>
    /// The player marks the area, which is kept; cancelling the picker reads the kept one again, so the
    /// same spot needs no second marking.
    /// </summary>
    public async void QuickTranslate()
    {
        if (Matcher is not { } matcher)
        {
            Log.Info("Quick translate: the translation data is not loaded yet.");
            return;
        }
        if (RegionPicker.Pick() is { } picked
            && QuickTranslateArea.TryParse(picked, System.Windows.Forms.SystemInformation.VirtualScreen, out var area))
            QuickTranslateArea.Save(area);
        else if (!QuickTranslateArea.TryLoad(out area))
            return;
        _quick?.CloseNow();
        try
        {
            var engine = await _loop.EnsureEngine();
            var probe = _loop.Layers.Over(QuickTranslateSegmenter.ProbeWith(matcher))!;
            // The picker's dimmed window is given a moment to leave the screen before it is copied.
            await Task.Delay(100);
            var (lines, segments) = await Task.Run(() =>
            {
                var read = Read(engine, area);
                return (read, QuickTranslateSegmenter.Segment(read, probe));
            });
            var popup = _quick = new QuickTranslatePopup(segments, QuickTranslateSettings.Load(), area);
            popup.Closed += (_, _) => { if (_quick == popup) _quick = null; };
            await ShowCharacterAsync(popup, lines, matcher);
            popup.Show();
        }
        catch (Exception ex)
        {
            Log.Warn($"Quick translate failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>The area's text as lines, top to bottom, each read left to right.</summary>
    private static IReadOnlyList<string> Read(PaddleOCREngine engine, Rectangle area)
    {
        using var capture = new GdiScreenCapture();
        using var shot = capture.CaptureRegion(area.X, area.Y, area.Width, area.Height);
        if (shot == null) return [];
        using var frame = shot.ToMat();
        return QuickTranslateSegmenter.OrderLines(engine.DetectTextFromMat(frame, default).TextBlocks
            .Select(OcrBlockGeometry.ToTextBlockInfo)
            .Select(b => (b.Text, (float)b.BoundingRect.Y, (float)b.BoundingRect.X, (float)b.BoundingRect.Height)));
    }

    /// <summary>Puts the card of the character the lines name on the popup; nothing when they name none.</summary>
    private async Task ShowCharacterAsync(QuickTranslatePopup popup, IReadOnlyList<string> lines, OptimizedMatcher matcher)
    {
        var catalog = await CharacterCatalogService.GetAsync(_game);
        if (new CharacterDetector(catalog).Detect(lines) is not { } record) return;
        var icons = CharacterImageCache.ForGame(_game);
        var model = await Task.Run(() =>
        {
            var m = CharacterOverviewBuilder.Build(record, catalog, new MatcherTranslationLookup(() => matcher));
            if (m != null)
            {
                CharacterIcons.ApplyCached(m, icons);
                CharacterOverviewViewModel.PrepareVisuals(m);
            }
            return m;
        });
        if (model == null) return;
        popup.SetCharacter(new CharacterOverviewView(model), new QuickTranslateContext(model, record, lines),
            () => model.ToPlainText(key => (TryFindResource(key) as string)!));
    }
}
