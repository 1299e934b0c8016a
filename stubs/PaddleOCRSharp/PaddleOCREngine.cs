// Stands in for PaddleOCRSharp's PaddleOCREngine (the OCR engine library the program calls): only the
// members the program calls. It reads for real, handing each frame on to RapidOcrNet and the PP-OCRv5
// models that package ships.
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;
using RapidOcrNet;
using SkiaSharp;

namespace PaddleOCRSharp;

/// <summary>
/// Finds the text lines in a frame and reads them. Asked for the GPU, it runs there when the ONNX
/// runtime has the DirectML provider and on the CPU otherwise; <see cref="ExecutionProvider"/> says which.
/// </summary>
public sealed class PaddleOCREngine : IDisposable
{
    /// <summary>The long edge the detector scales a frame down to, as PaddleOCR's detector does.</summary>
    private const int DetectorLongEdge = 960;

    /// <summary>The warm-up canvas when no capture region is known: the fallback dialogue box on a 1920x1080 screen.</summary>
    private static readonly Size DefaultWarmUpSize = new(1344, 216);

    private static readonly RapidOcrOptions Options = RapidOcrOptions.Default with { ImgResize = DetectorLongEdge };

    private readonly RapidOcr _ocr = new();

    /// <summary>Loads the models from beside the program, so the working directory never matters.</summary>
    public PaddleOCREngine(bool useGpu)
    {
        string models = Path.Combine(AppContext.BaseDirectory, RapidOcr.ModelsFolderName, RapidOcr.ModelsVersion);
        using var session = RapidOcr.GetDefaultSessionOptions();
        ExecutionProvider = "CPU";
        if (useGpu)
        {
            try
            {
                session.AppendExecutionProvider_DML(0);
                ExecutionProvider = "DirectML";
            }
            catch (Exception e) when (e is EntryPointNotFoundException or OnnxRuntimeException)
            {
                // A runtime built without DirectML: the CPU reads instead.
            }
        }
        _ocr.InitModels(
            Path.Combine(models, RapidOcr.DefaultDetModelPath),
            Path.Combine(models, RapidOcr.DefaultClsModelPath),
            Path.Combine(models, RapidOcr.DefaultRecModelPath),
            Path.Combine(models, RapidOcr.DefaultKeysFilePath),
            session);
    }

    /// <summary>Where the models run: "DirectML" or "CPU".</summary>
    public string ExecutionProvider { get; }

    /// <summary>The canvas to warm the detector on: the capture region's size, so the first live frame finds it ready.</summary>
    public static Size WarmUpDetectorSize(Size? captureRegion) =>
        captureRegion is { Width: > 0, Height: > 0 } region ? region : DefaultWarmUpSize;

    /// <summary>Reads a BGR, BGRA or grey frame; throws <see cref="OperationCanceledException"/> once the token fires.</summary>
    public OCRResult DetectTextFromMat(Mat mat, CancellationToken token)
    {
        using var converted = mat.Channels() == 4 ? null : new Mat();
        if (converted != null)
            Cv2.CvtColor(mat, converted, mat.Channels() == 1 ? ColorConversionCodes.GRAY2BGRA : ColorConversionCodes.BGR2BGRA);
        var bgra = converted ?? mat;
        using var bitmap = new SKBitmap();
        // The bitmap borrows the Mat's pixels; both live only for this call.
        bitmap.InstallPixels(new SKImageInfo(bgra.Width, bgra.Height, SKColorType.Bgra8888, SKAlphaType.Opaque), bgra.Data, (int)bgra.Step());
        var read = _ocr.Detect(bitmap, Options, token);
        return new OCRResult
        {
            TextBlocks = read.TextBlocks.Select(block => new TextBlock
            {
                Text = block.Text,
                // The line's confidence is its characters' mean, the score RapidOcrNet filters lines on.
                Score = block.CharScores is { Length: > 0 } scores ? scores.Average() : 0f,
                BoxPoints = block.BoxPoints.Select(p => new Point(p.X, p.Y)).ToArray(),
            }).ToList(),
        };
    }

    public void Dispose() => _ocr.Dispose();
}
