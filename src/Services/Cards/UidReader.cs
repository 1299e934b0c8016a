using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Capture;
using GI_Subtitles.Services.Detection;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.Cards
{
    /// <summary>
    /// Reads the UID the game itself shows, so the person who is asking for help does not have to find
    /// and type their own number. The bottom corners of the game surface are searched, right first.
    /// </summary>
    public static class UidReader
    {
        /// <summary>How long a read may take by default.</summary>
        public static readonly TimeSpan Budget = TimeSpan.FromSeconds(1.5);

        /// <summary>The longer budget used while a translating game is rendering.</summary>
        public static readonly TimeSpan TranslatingBudget = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Width of each corner region as a fraction of the game surface.
        /// </summary>
        public const double RegionWidthFraction = 0.24;

        /// <summary>
        /// Height of each corner region as a fraction of the game surface.
        /// </summary>
        public const double RegionHeightFraction = 0.07;

        /// <summary>
        /// The optional label tolerates OCR misreads: U or V, then I, 1 or l, then D, then an
        /// optional ASCII or full-width colon. Group 1 has the same 9-to-10-digit shape as
        /// BuildCardLink.IsUid. "UID: 123456789" and "VlD123456789" both give "123456789".
        /// </summary>
        private static readonly Regex UidBlock = new Regex(
            @"^(?:[UV][I1l]D\s*[:：]?\s*)?([1-9][0-9]{8,9})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Blocks at or below this OCR score are ignored.
        /// </summary>
        public const float MinScore = 0.5f;

        /// <summary>The budget to use, depending on whether the game is being translated.</summary>
        public static TimeSpan BudgetFor(bool translating)
        {
            return translating ? TranslatingBudget : Budget;
        }

        /// <summary>Whether this game shows the UID only in its menus (Star Rail and ZZZ).</summary>
        public static bool ShowsUidOnlyInMenus(string gameId)
        {
            var cardGame = BuildCardLink.CardGame(gameId);
            return cardGame == "starrail" || cardGame == "zzz";
        }

        /// <summary>
        /// The screen-space regions to read, bottom-right first, then bottom-left.
        /// </summary>
        public static IReadOnlyList<(UidCorner corner, Rectangle area)> Regions(Rectangle client)
        {
            // Each region is a rounded fraction of the client, at least 1 px. For 1920×1080 the
            // width is 461 (460.8), the height is 76 (75.6), and the top sits 76 px above the
            // client's bottom.
            var width = Math.Max(1, (int)Math.Round(client.Width * RegionWidthFraction));
            var height = Math.Max(1, (int)Math.Round(client.Height * RegionHeightFraction));
            var top = client.Bottom - height;
            // Read tries regions in this order and stops at the first UID, so the right corner
            // wins when both show a number.
            return new[]
            {
                (UidCorner.BottomRight, new Rectangle(client.Right - width, top, width, height)),
                (UidCorner.BottomLeft, new Rectangle(client.Left, top, width, height))
            };
        }

        /// <summary>
        /// Reads the UID out of one recognized line, or null.
        /// </summary>
        public static string ParseText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Full-width letters, digits and colons fold to their ASCII forms.
            var match = UidBlock.Match(text.Normalize(NormalizationForm.FormKC).Trim());
            // The pattern is anchored at both ends, so a line with any other text around the
            // number yields null.
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// The first block above the score threshold that reads as "UID: &lt;number&gt;" or a bare
        /// number.
        /// </summary>
        public static string Parse(IEnumerable<TextBlock> blocks, float minScore = MinScore)
        {
            if (blocks == null)
            {
                return null;
            }

            foreach (var block in blocks)
            {
                // The negated comparison also skips NaN scores. A score exactly equal to the
                // threshold is skipped too.
                if (block == null || !(block.Score > minScore))
                {
                    continue;
                }

                // Blocks are taken in the order OCR returns them; the first match wins and later
                // blocks are not checked.
                var uid = ParseText(block.Text);
                if (uid != null)
                {
                    return uid;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the UID out of whatever surface the capture hands us, or says why it couldn't.
        /// </summary>
        /// <param name="client">The game's client rectangle in screen space (GameWindowDetector).</param>
        /// <param name="capture">Gives us the pixels under a screen-space rectangle; null on failure.</param>
        /// <param name="recognize">The OCR call; cancelled when the budget runs out.</param>
        /// <param name="exclude">
        /// Screen-space rectangles painted black on the capture before OCR sees it.
        /// </param>
        public static UidReadResult Read(
            Rectangle client,
            Func<Rectangle, Bitmap> capture,
            Func<Mat, CancellationToken, OCRResult> recognize,
            IReadOnlyList<Rectangle> exclude = null,
            TimeSpan? budget = null,
            CancellationToken cancel = default)
        {
            if (capture == null) throw new ArgumentNullException(nameof(capture));
            if (recognize == null) throw new ArgumentNullException(nameof(recognize));

            // The clock starts before the size check, so every result carries an elapsed time.
            var clock = Stopwatch.StartNew();
            // A zero or negative size means no window, and capture is never called.
            if (client.Width <= 0 || client.Height <= 0)
            {
                return new UidReadResult(null, UidReadOutcome.NoGameWindow, UidCorner.None, clock.Elapsed);
            }

            var allowed = budget ?? Budget;
            var gaveUpEarly = false;
            foreach (var (corner, area) in Regions(client))
            {
                // One budget covers both corners, so the second corner gets only what the first
                // left over.
                var remaining = allowed - clock.Elapsed;
                if (remaining <= TimeSpan.Zero || cancel.IsCancellationRequested)
                {
                    // Not the same as having looked everywhere: a caller with a longer budget should
                    // hear this and not cache the answer as definitive.
                    gaveUpEarly = true;
                    break;
                }

                Bitmap shot = null;
                Mat mat = null;
                try
                {
                    shot = capture(area);
                    if (shot == null)
                    {
                        // One corner failing shouldn't forfeit the other.
                        continue;
                    }

                    // Masking happens before ToMat, so the frame OCR sees never contains the
                    // excluded pixels.
                    Mask(shot, area, exclude);

                    mat = shot.ToMat();
                    // Linking lets either the caller's token or the remaining budget cancel the
                    // OCR call. The source is disposed at the end of each pass.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    linked.CancelAfter(remaining);
                    var result = recognize(mat, linked.Token);
                    // A null result or a null block list counts as no UID, and the loop moves on
                    // to the next corner.
                    var uid = Parse(result?.TextBlocks);
                    if (uid != null)
                    {
                        return new UidReadResult(uid, UidReadOutcome.Read, corner, clock.Elapsed);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from either source reports TimedOut, not NotFound.
                    gaveUpEarly = true;
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the next corner is tried. If no corner
                    // yields a UID, the outcome is NotFound.
                    Log.Warn($"UID read: the {corner} region failed: {e.GetType().Name}: {e.Message}");
                }
                finally
                {
                    // This disposal runs on every path, including the early return of a found UID
                    // and the continue on a null capture.
                    mat?.Dispose();
                    shot?.Dispose();
                }
            }

            // TimedOut is reported only when a corner was skipped or cancelled; otherwise the
            // result is NotFound.
            return new UidReadResult(null,
                gaveUpEarly ? UidReadOutcome.TimedOut : UidReadOutcome.NotFound,
                UidCorner.None, clock.Elapsed);
        }

        /// <summary>
        /// Paints every exclusion that overlaps the area black, in the bitmap's own coordinates.
        /// </summary>
        internal static void Mask(Bitmap shot, Rectangle area, IReadOnlyList<Rectangle> exclude)
        {
            if (shot == null || exclude == null || exclude.Count == 0)
            {
                return;
            }

            Graphics graphics = null;
            try
            {
                foreach (var region in exclude)
                {
                    // Both rectangles are in screen space, and the overlap is shifted by the
                    // area's origin. For an area at (1459, 1004), an overlap at (1500, 1010)
                    // paints at (41, 6).
                    var overlap = Rectangle.Intersect(area, region);
                    if (overlap.Width <= 0 || overlap.Height <= 0)
                    {
                        continue;
                    }

                    // A Graphics is created only once something overlaps, and one serves every
                    // exclusion.
                    graphics ??= Graphics.FromImage(shot);
                    graphics.FillRectangle(Brushes.Black, overlap.X - area.X, overlap.Y - area.Y, overlap.Width, overlap.Height);
                }
            }
            finally
            {
                graphics?.Dispose();
            }
        }

        /// <summary>
        /// Finds the game's window and reads its UID through the given OCR engine.
        /// </summary>
        public static UidReadResult ReadFromGame(
            string gameId,
            PaddleOCREngine engine,
            IReadOnlyList<Rectangle> exclude = null,
            TimeSpan? budget = null,
            CancellationToken cancel = default)
        {
            var clock = Stopwatch.StartNew();
            if (engine == null)
            {
                return new UidReadResult(null, UidReadOutcome.NoReader, UidCorner.None, clock.Elapsed);
            }

            var profile = GameRegionProfile.Get(gameId);
            GameWindowDetector.WindowInfo? window = null;
            try
            {
                // A fresh profile is passed with null arrays replaced by empty ones. Window titles
                // are passed only when the profile requires them.
                window = GameWindowDetector.FindGameWindow(new GameRegionProfile
                {
                    GameId = profile.GameId,
                    DisplayName = profile.DisplayName,
                    ProcessNames = profile.ProcessNames ?? Array.Empty<string>(),
                    WindowTitles = profile.RequiresWindowTitle
                        ? profile.WindowTitles ?? Array.Empty<string>()
                        : Array.Empty<string>(),
                    RequiresWindowTitle = profile.RequiresWindowTitle
                });
            }
            catch (Exception e)
            {
                // A failed search is treated the same as finding no window.
                Log.Warn($"UID read: looking for the game window failed: {e.Message}");
            }

            if (window == null)
            {
                return new UidReadResult(null, UidReadOutcome.NoGameWindow, UidCorner.None, clock.Elapsed);
            }

            // Time spent finding the window comes out of the budget, so Read gets only the rest.
            var allowed = (budget ?? Budget) - clock.Elapsed;
            if (allowed <= TimeSpan.Zero)
            {
                return new UidReadResult(null, UidReadOutcome.TimedOut, UidCorner.None, clock.Elapsed);
            }

            // One GDI capture serves both corners and is disposed after Read returns.
            using var gdi = new GdiScreenCapture();
            var result = Read(
                new Rectangle(window.Value.GameX, window.Value.GameY,
                              window.Value.GameW, window.Value.GameH),
                area => gdi.CaptureRegion(area.X, area.Y, area.Width, area.Height),
                (frame, token) => engine.DetectTextFromMat(frame, token),
                exclude,
                allowed,
                cancel);
            // Elapsed is replaced so it covers the window search as well as Read's own time.
            return result with { Elapsed = clock.Elapsed };
        }
    }
}
