using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GI_Subtitles.Common;
using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.OCR
{
    // Renders a known word and checks that the OCR engine reads it back.
    internal static class OcrReadProbe
    {
        internal const string Word = "Traveler";

        private const double DetectorFontPx = 36;
        private const double MinLegibleDetectorFontPx = 20;
        /// <summary>
        /// The long edge the detector is assumed to scale input down to. FontFor uses it to predict
        /// that scale.
        /// </summary>
        private const int DetectorLongEdge = 960;
        private const double MinSimilarity = 0.75;

        internal static Size CanvasFor(Size? captureRegion) =>
            PaddleOCREngine.WarmUpDetectorSize(captureRegion);

        internal static bool IsLegible(Size canvas)
        {
            var (fontPx, scale) = FontFor(canvas);
            // Legibility is judged at detector scale. A 1920x60 canvas caps the font at 60 * 0.6 =
            // 36px, and the 0.5 scale turns that into 18px. That is under 20px, so the read check
            // is skipped.
            return fontPx * scale >= MinLegibleDetectorFontPx;
        }

        /// <summary>
        /// Picks the font size so that, once the detector scales the canvas down to a long edge of
        /// DetectorLongEdge, the word reaches it at about DetectorFontPx. On a 1920x200 canvas the
        /// scale is 0.5, so the font is 72px and the detector sees 36px. Canvases with a long edge
        /// of 960 or less keep scale 1.
        /// </summary>
        private static (float FontPx, double Scale) FontFor(Size canvas)
        {
            // The 32px floor also keeps the clamp's upper bound (32 * 0.6 = 19.2) above its lower
            // bound of 16. Math.Clamp throws when min exceeds max.
            int width = Math.Max(32, canvas.Width);
            int height = Math.Max(32, canvas.Height);
            double scale = Math.Min(1.0, (double)DetectorLongEdge / Math.Max(width, height));
            return ((float)Math.Clamp(DetectorFontPx / scale, 16.0, height * 0.6), scale);
        }

        internal static OpenCvSharp.Mat Render(Size canvas)
        {
            int width = Math.Max(32, canvas.Width);
            int height = Math.Max(32, canvas.Height);
            float fontPx = FontFor(canvas).FontPx;

            using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.FromArgb(24, 24, 28));
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var font = new System.Drawing.Font("Segoe UI", fontPx, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                try
                {
                    var measured = graphics.MeasureString(Word, font);
                    // Text wider than 90% of the canvas is shrunk in proportion, never below 8px,
                    // and measured again so centring uses the final size. A 72px word measuring
                    // 400px on a 300px canvas becomes 72 * 270 / 400 = 48.6px.
                    if (measured.Width > width * 0.9f)
                    {
                        float shrunk = Math.Max(8f, fontPx * width * 0.9f / measured.Width);
                        // The replaced font is disposed here. The one assigned next is the one the
                        // finally disposes.
                        font.Dispose();
                        font = new System.Drawing.Font("Segoe UI", shrunk, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                        measured = graphics.MeasureString(Word, font);
                    }
                    graphics.DrawString(Word, font, System.Drawing.Brushes.White, (width - measured.Width) / 2f, (height - measured.Height) / 2f);
                }
                finally
                {
                    font.Dispose();
                }
            }

            // The Graphics scope has closed by this point, so the conversion reads the finished
            // drawing.
            return OpenCvSharp.Extensions.BitmapConverter.ToMat(bitmap);
        }

        internal static bool Reads(OCRResult result)
        {
            if (result?.TextBlocks == null)
            {
                return false;
            }

            string expected = Letters(Word);
            // Letters keeps only lower-cased letters, so case, spaces and punctuation never count
            // against a match. "Travelr" is one edit from "traveler": 1 - 1/8 = 0.875, which
            // passes. "Trave" is three edits, 0.625, which fails. One matching block is enough.
            return result.TextBlocks.Any(block => Similarity(Letters(block?.Text), expected) >= MinSimilarity);
        }

        /// <summary>
        /// Returns null rather than false whenever no real read happened: no engine, a canvas too
        /// thin, or an exception. Decide can then tell "could not test" apart from "did not read".
        /// </summary>
        internal static bool? TryRead(PaddleOCREngine engine, Size canvas, TimeSpan timeout)
        {
            if (engine == null)
            {
                return null;
            }

            if (!IsLegible(canvas))
            {
                Logger.Log.Info($"OCR read check skipped: a {canvas.Width}x{canvas.Height} region is too thin for the test word.");
                return null;
            }

            try
            {
                using var mat = Render(canvas);
                // The token cancels once timeout elapses. If the engine throws on cancellation,
                // the catch below turns that into null.
                using var cts = new CancellationTokenSource(timeout);
                var result = engine.DetectTextFromMat(mat, cts.Token);
                bool reads = Reads(result);
                Logger.Log.Info($"OCR read check on {engine.ExecutionProvider}: {(reads ? "read" : "did not read")} the test word " +
                    $"({canvas.Width}x{canvas.Height}, saw \"{Summarize(result)}\").");
                return reads;
            }
            catch (Exception ex)
            {
                Logger.Log.Warn($"OCR read check could not run on {engine.ExecutionProvider}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A GPU read wins whatever the CPU did. The GPU is blamed only when it definitely failed
        /// and the CPU definitely read. Both failing, or any null, gives Inconclusive.
        /// </summary>
        internal static OcrReadProbeVerdict Decide(bool? gpuReads, bool? cpuReads)
        {
            if (gpuReads == true)
            {
                return OcrReadProbeVerdict.GpuReads;
            }

            if (gpuReads == false && cpuReads == true)
            {
                return OcrReadProbeVerdict.GpuUnreadableCpuReads;
            }

            return OcrReadProbeVerdict.Inconclusive;
        }

        private static string Letters(string text) =>
            new string((text ?? string.Empty).Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

        private static double Similarity(string actual, string expected)
        {
            if (actual.Length == 0 || expected.Length == 0)
            {
                return 0;
            }

            // Dividing by the longer length keeps the result within 0..1. An empty side, including
            // a null block's text, scores 0.
            return 1.0 - (double)Levenshtein(actual, expected) / Math.Max(actual.Length, expected.Length);
        }

        private static int Levenshtein(string a, string b)
        {
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                (previous, current) = (current, previous);
            }
            // Each pass ends with a swap, so the last computed row sits in previous. When a is
            // empty the loop never runs and the result is b.Length.
            return previous[b.Length];
        }

        private static string Summarize(OCRResult result)
        {
            // A null block or null text joins as an empty entry. The summary is cut to 60
            // characters plus an ellipsis.
            string text = string.Join(" | ", result?.TextBlocks?.Select(b => b?.Text?.Trim()) ?? Enumerable.Empty<string>());
            return text.Length > 60 ? text.Substring(0, 60) + "…" : text;
        }
    }

    internal readonly struct OcrRecoveryDecision
    {
        public OcrRecoveryDecision(bool shouldRecover, int consecutiveTimeouts, int timeoutsInWindow)
        {
            ShouldRecover = shouldRecover;
            ConsecutiveTimeouts = consecutiveTimeouts;
            TimeoutsInWindow = timeoutsInWindow;
        }

        public bool ShouldRecover { get; }
        public int ConsecutiveTimeouts { get; }
        public int TimeoutsInWindow { get; }
    }

    /// <summary>
    /// Why ONNX Runtime would not start, for the user and the diagnostics log.
    /// </summary>
    internal static class OcrRuntimeDiagnostics
    {
        private const int MaxChainDepth = 32;

        private static readonly string[] RuntimeFiles =
            { "onnxruntime.dll", "onnxruntime_providers_shared.dll", "DirectML.dll" };

        private static readonly string[] VcRuntimeLibraries =
            { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" };

        private static readonly System.Text.RegularExpressions.Regex Win32HResult =
            new System.Text.RegularExpressions.Regex(@"0x8007[0-9A-F]{4}",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint GetModuleFileNameW(IntPtr hModule, [System.Runtime.InteropServices.Out] char[] lpFilename, uint nSize);

        /// <summary>
        /// True when the exception chain reads like the native runtime failed to load rather than an
        /// ordinary failure. <paramref name="detail"/> is the Win32 HRESULT from the message when one is
        /// present, otherwise the HRESULT the CLR reported, as <c>0x________</c>.
        /// </summary>
        public static bool IsRuntimeUnavailable(Exception error, out string detail)
        {
            detail = null;

            // A TypeInitializationException alone only proves the type's static constructor ran - native
            // module open is lazy, so that is a real signal only together with the native error below.
            bool staticInitFailure = false;
            Exception nativeFailure = null;

            int depth = 0;
            // The depth cap bounds the walk over a very long InnerException chain.
            for (Exception e = error; e != null && depth < MaxChainDepth; e = e.InnerException, depth++)
            {
                if (e is TypeInitializationException staticInit && MentionsOnnxRuntime(staticInit.TypeName))
                {
                    staticInitFailure = true;
                }

                // Native module load: DllNotFoundException, BadImageFormatException and
                // EntryPointNotFoundException. Keep the first one the walk reaches.
                if (nativeFailure == null && e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
                {
                    nativeFailure = e;
                }
            }

            // The native failure counts only when it is tied to ONNX Runtime, either through the
            // type initializer or through its own message.
            if (nativeFailure == null || !staticInitFailure && !MentionsOnnxRuntime(nativeFailure.Message))
            {
                return false;
            }

            var win32 = Win32HResult.Match(nativeFailure.Message ?? string.Empty);
            // Substring(2) drops the matched "0x" or "0X", so the prefix is always lower case and
            // the digits upper case: "0x8007abcd" becomes "0x8007ABCD". Without a match, the
            // exception's own HResult is written as eight hex digits.
            detail = win32.Success
                ? "0x" + win32.Value.Substring(2).ToUpperInvariant()
                : "0x" + nativeFailure.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

            return true;
        }

        /// <summary>
        /// What the install directory holds and what the loader resolves: the runtime files, the
        /// VC runtime libraries, the OS and the first GPU.
        /// </summary>
        public static string Probe()
        {
            var report = new System.Text.StringBuilder();

            try
            {
                string appDir = AppContext.BaseDirectory;
                string ortDir = TryGetManagedRuntimeDir();
                // SameDirectory answers true when either path cannot be resolved, so in that case
                // no separate managed-dir lines are written.
                bool managedDirDiffers = ortDir != null && !SameDirectory(appDir, ortDir);

                // Each line catches its own exception and is sanitized, so one failing probe
                // leaves the rest of the report intact.
                void Line(string label, Func<string> describe)
                {
                    string value;
                    try
                    {
                        value = describe();
                    }
                    catch (Exception ex)
                    {
                        value = $"probe failed ({ex.GetType().Name}: {ex.Message})";
                    }

                    report.Append("  ").Append(label).Append(": ").Append(SanitizePath(value)).Append(Environment.NewLine);
                }

                Line("app dir", () => appDir);
                if (managedDirDiffers)
                {
                    // The managed runtime resolves from a directory other than the app's; name it too.
                    Line("ONNX Runtime managed dir", () => ortDir);
                }

                foreach (string file in RuntimeFiles)
                {
                    // Only DirectML.dll is loaded from its path. The other runtime files report
                    // size and version only.
                    bool tryLoad = file == "DirectML.dll";
                    Line(file, () => DescribeRuntimeFile(Path.Combine(appDir, file), tryLoad));
                    if (managedDirDiffers)
                    {
                        Line(file + " (managed dir)", () => DescribeRuntimeFile(Path.Combine(ortDir, file), tryLoad));
                    }
                }

                foreach (string library in VcRuntimeLibraries)
                {
                    // Loaded by name through the normal search order, so the copy that loads is reported.
                    Line(library, () => DescribeLoad(library, true));
                }

                Line("OS", () => $"{RuntimeInformation.OSDescription}, OS arch {RuntimeInformation.OSArchitecture}, " +
                    $"process {RuntimeInformation.ProcessArchitecture}, 64-bit process {Environment.Is64BitProcess}");

                Line("GPU 0", () => Capture.DxgiScreenCapture.TryGetAdapterName(0, out var name) ? name : "name unavailable");
            }
            catch (Exception ex)
            {
                // Diagnostics must never throw into the failure path it is reporting.
                report.Append("  probe aborted (").Append(ex.GetType().Name).Append(": ").Append(SanitizePath(ex.Message)).Append(')');
            }

            // TrimEnd drops the newline after the last line.
            return report.ToString().TrimEnd();
        }

        /// <summary>
        /// The ONNX Runtime assembly's own directory, or null when it cannot be determined.
        /// </summary>
        private static string TryGetManagedRuntimeDir()
        {
            try
            {
                // Assembly.Location is empty when the assembly has no file on disk, which leaves
                // dir null or empty. The catch covers the type failing to load.
                string dir = Path.GetDirectoryName(typeof(Microsoft.ML.OnnxRuntime.SessionOptions).Assembly.Location);
                return string.IsNullOrEmpty(dir) ? null : dir;
            }
            catch
            {
                return null;
            }
        }

        private static bool SameDirectory(string a, string b)
        {
            try
            {
                // Trailing separators are trimmed and case is ignored, so "C:\App\" and "c:\app"
                // compare equal.
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        private static string DescribeRuntimeFile(string path, bool tryLoad)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return "not present";
            }

            string facts = $"{info.Length} bytes, version " + FileVersionOf(path);
            return tryLoad ? facts + "; " + DescribeLoad(path, false) : facts;
        }

        /// <summary>
        /// Loads <paramref name="library"/>, which may be a bare name. When
        /// <paramref name="reportModule"/> is true, the loaded image's own path and version are
        /// reported. The module is always freed.
        /// </summary>
        private static string DescribeLoad(string library, bool reportModule)
        {
            IntPtr module = IntPtr.Zero;
            try
            {
                module = NativeLibrary.Load(library);
                // For a bare name, the search order decides which copy loads, so its path is worth
                // reporting. A full path already says where the image came from.
                string modulePath = reportModule ? GetModulePath(module) : null;
                return modulePath == null ? "loads" : "loads from " + modulePath + ", version " + FileVersionOf(modulePath);
            }
            catch (Exception ex)
            {
                return $"load failed ({ex.GetType().Name}: {ex.Message})";
            }
            finally
            {
                if (module != IntPtr.Zero)
                {
                    NativeLibrary.Free(module);
                }
            }
        }

        private static string FileVersionOf(string path)
        {
            string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
            // A blank or missing file version becomes "unknown".
            return !string.IsNullOrWhiteSpace(fileVersion) ? fileVersion.Trim() : "unknown";
        }

        private static string GetModulePath(IntPtr module)
        {
            char[] buffer = new char[1024];
            uint length = GetModuleFileNameW(module, buffer, (uint)buffer.Length);
            // A zero length failed; a length filling the buffer means the path was truncated.
            return length == 0 || length >= (uint)buffer.Length ? null : new string(buffer, 0, (int)length);
        }

        /// <summary>
        /// Blank the concrete local app data and user profile roots from a diagnostics line before it
        /// goes anywhere - the file log, the Sentry report, the issue text. Local app data first, so a
        /// local app data path under the user profile keeps its more precise token. Path-shaped
        /// details stay useful with the account name masked.
        /// </summary>
        public static string SanitizePath(string text)
        {
            return SanitizePath(
                text,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        internal static string SanitizePath(string text, string localAppData, string userProfile)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            text = ReplaceRoot(text, localAppData, "%LOCALAPPDATA%");
            text = ReplaceRoot(text, userProfile, "%USERPROFILE%");
            return text;
        }

        private static string ReplaceRoot(string text, string root, string token)
        {
            string trimmed = root?.TrimEnd('\\', '/');
            // A null, empty or separator-only root replaces nothing.
            if (string.IsNullOrEmpty(trimmed))
            {
                return text;
            }

            // Equal, or a path rooted under it. A sibling that merely shares the prefix is left alone.
            if (text.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return token;
            }

            return text
                .Replace(trimmed + "\\", token + "\\", StringComparison.OrdinalIgnoreCase)
                .Replace(trimmed + "/", token + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static bool MentionsOnnxRuntime(string text) =>
            text != null && text.IndexOf("onnxruntime", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The ONNX Runtime native library could not be loaded.
    /// </summary>
    internal sealed class OcrRuntimeUnavailableException : Exception
    {
        public OcrRuntimeUnavailableException(string errorCode, string diagnostics, Exception innerException)
            : base(ComposeMessage(errorCode, diagnostics), innerException)
        {
            ErrorCode = errorCode;
            Diagnostics = diagnostics;
        }

        public string ErrorCode { get; }

        /// <summary>What the install directory holds and what the loader resolves, for the log and the issue template.</summary>
        public string Diagnostics { get; }

        public string Summary => Summarise(ErrorCode);

        /// <summary>
        /// Without an error code, the summary leaves out the parenthesized part.
        /// </summary>
        private static string Summarise(string errorCode) => !string.IsNullOrEmpty(errorCode)
            ? $"ONNX Runtime failed to load ({errorCode})."
            : "ONNX Runtime failed to load.";

        /// <summary>
        /// Diagnostics follow the summary on a new line only when they hold non-blank text.
        /// </summary>
        private static string ComposeMessage(string errorCode, string diagnostics) =>
            string.IsNullOrWhiteSpace(diagnostics)
                ? Summarise(errorCode)
                : Summarise(errorCode) + Environment.NewLine + diagnostics;
    }
}
