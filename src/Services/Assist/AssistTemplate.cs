using System.IO;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// A template picture for one anchor, kept as BGR floats with each plane's
/// mean subtracted, so a match compares structure rather than brightness.
/// Planes are concatenated in B, G, R order, each width×height.
/// </summary>
public sealed class AssistTemplate
{
    public const int MaxSide = 64;
    public const string ResourcePrefix = "Kaption.Assist.";

    // A plane whose pixels barely vary matches everything: refused, here
    // rather than at every match.
    private const double MinDeviation = 4.0;

    public string Name { get; }
    public int Width { get; }
    public int Height { get; }
    internal float[] Planes { get; }
    internal double Norm { get; }

    private AssistTemplate(string name, int width, int height, float[] planes, double norm)
    {
        Name = name;
        Width = width;
        Height = height;
        Planes = planes;
        Norm = norm;
    }

    /// <summary>
    /// A template from BGR pixels (row-major, no padding). Null for one too
    /// large or too flat to mean anything.
    /// </summary>
    public static AssistTemplate? FromBgr(string name, ReadOnlySpan<byte> bgr, int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide || bgr.Length < width * height * 3)
            return null;

        int pixels = width * height;
        var planes = new float[pixels * 3];
        double norm = 0;
        for (int c = 0; c < 3; c++)
        {
            double mean = 0;
            for (int i = 0; i < pixels; i++)
                mean += bgr[i * 3 + c];
            mean /= pixels;
            for (int i = 0; i < pixels; i++)
            {
                double value = bgr[i * 3 + c] - mean;
                planes[c * pixels + i] = (float)value;
                norm += value * value;
            }
        }
        // Refuses a template whose average deviation per value is under 4 levels, e.g. 8×8 needs a
        // squared sum of at least 3072.
        return norm < MinDeviation * MinDeviation * pixels * 3
                   ? null
                   : new AssistTemplate(name, width, height, planes, Math.Sqrt(norm));
    }

    /// <summary>
    /// Loads an embedded template picture (<c>Kaption.Assist.&lt;game&gt;.&lt;name&gt;.png</c>);
    /// null if it is not there or not decodable.
    /// </summary>
    public static AssistTemplate? Load(string gameId, string name)
    {
        if (string.IsNullOrEmpty(gameId) || string.IsNullOrEmpty(name))
            return null;
        using var stream = typeof(AssistTemplate).Assembly
            .GetManifestResourceStream(ResourcePrefix + gameId + "." + name + ".png");
        if (stream == null)
            return null;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        // Decoded as three-channel colour, so FromBgr can assume 3 bytes per pixel.
        using var mat = OpenCvSharp.Cv2.ImDecode(copy.ToArray(), OpenCvSharp.ImreadModes.Color);
        // A non-continuous Mat has row padding, which the flat copy below cannot skip.
        if (mat.Empty() || !mat.IsContinuous())
            return null;
        var bgr = new byte[mat.Width * mat.Height * 3];
        System.Runtime.InteropServices.Marshal.Copy(mat.Data, bgr, 0, bgr.Length);
        return FromBgr(name, bgr, mat.Width, mat.Height);
    }
}
