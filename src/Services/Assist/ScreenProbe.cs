/*
 * Scores how well a screen region matches a stored template, as the best normalized correlation
 * over small shifts. Match resamples the BGRA region to a grid that is the template plus Slack
 * pixels on every side. It builds per-channel summed-area tables of values and squares, then tries
 * each template placement within the grid. Windows with too little variation are skipped, and the
 * rest are scored by dot product over deviation. The planes and tables are instance buffers that
 * are kept between calls and only grown.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace GI_Subtitles.Services.Assist;

public sealed class ScreenProbe
{
    /// <summary>
    /// Pixels of shift allowed each way; offsets run from 0 to 2*Slack, giving 25 placements.
    /// </summary>
    public const int Slack = 2;
    /// <summary>
    /// The root of the window's average channel variance must reach this value for the window to be
    /// scored.
    /// </summary>
    private const double MinDeviation = 2;
    private float[] _planes = [];
    private double[] _sums = [];
    private double[] _squares = [];

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe double Match(AssistTemplate template, ReadOnlySpan<byte> bgra, int width, int height)
    {
        // Invalid sizes, or a buffer shorter than width×height BGRA pixels, score 0.
        if (template == null || width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            return 0;
        int gw = template.Width + Slack * 2, gh = template.Height + Slack * 2;
        // A 20×10 template makes a 24×14 grid, so a region under 12×7 scores 0.
        if (width * 2 < gw || height * 2 < gh)
            return 0;
        // Tables get one extra zero row and column; for the 24×14 grid, edge is 25 and each
        // channel table holds 375 entries.
        int area = gw * gh, edge = gw + 1, tableSize = edge * (gh + 1);
        if (_planes.Length < area * 3)
            _planes = new float[area * 3];
        if (_sums.Length < tableSize * 3)
        {
            _sums = new double[tableSize * 3];
            _squares = new double[tableSize * 3];
        }
        Resample(bgra, width, height, _planes, gw, gh);
        int tw = template.Width, th = template.Height, windowArea = tw * th;
        double best = 0;
        fixed (float* windows = _planes)
        fixed (float* components = template.Planes)
        fixed (double* sums = _sums)
        fixed (double* squares = _squares)
        {
            for (int c = 0; c < 3; c++)
            {
                float* plane = windows + c * area;
                double* sum = sums + c * tableSize, square = squares + c * tableSize;
                // Row 0 and each row's column 0 stay zero, so Window can read the corner entries
                // without edge cases.
                for (int i = 0; i < edge; i++)
                    sum[i] = square[i] = 0;
                for (int y = 0; y < gh; y++)
                {
                    double rowSum = 0, rowSquare = 0;
                    double* sumRow = sum + y * edge, sumNext = sumRow + edge;
                    double* squareRow = square + y * edge, squareNext = squareRow + edge;
                    *sumNext = *squareNext = 0;
                    for (int x = 0; x < gw; x++)
                    {
                        double value = plane[y * gw + x];
                        rowSum += value;
                        rowSquare += value * value;
                        // Each entry sums every cell above and to the left of it: the entry in the
                        // row above plus this row's running total.
                        sumNext[x + 1] = sumRow[x + 1] + rowSum;
                        squareNext[x + 1] = squareRow[x + 1] + rowSquare;
                    }
                }
            }
            for (int oy = 0; oy <= Slack * 2; oy++)
                for (int ox = 0; ox <= Slack * 2; ox++)
                {
                    double energy = 0;
                    for (int c = 0; c < 3; c++)
                    {
                        double sum = Window(sums + c * tableSize, edge, ox, oy, tw, th);
                        // Sum of squares minus the squared sum over n is n times the channel
                        // variance, so energy is the window's total squared deviation from its
                        // mean.
                        energy += Window(squares + c * tableSize, edge, ox, oy, tw, th) - sum * sum / windowArea;
                    }
                    // For a 20×10 template the cutoff is 4×200×3 = 2400; if every window falls
                    // below it, Match returns 0.
                    if (energy < MinDeviation * MinDeviation * windowArea * 3)
                        continue;
                    double dot = 0;
                    for (int c = 0; c < 3; c++)
                    {
                        float* from = windows + c * area + oy * gw + ox;
                        float* to = components + c * windowArea;
                        for (int y = 0; y < th; y++, from += gw, to += tw)
                            dot += Dot(from, to, tw);
                    }
                    // The dot product uses the window's raw values and the template planes as
                    // stored, divided by both norms.
                    double score = dot / (Math.Sqrt(energy) * template.Norm);
                    if (score > best)
                        best = score;
                }
        }
        // Clamped to 1 against rounding. Because best starts at 0, negative correlations also
        // report 0.
        return Math.Min(1, best);
    }

    /// <summary>
    /// Sum of the w×h rectangle at (x, y), taken from four corner lookups.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe double Window(double* table, int stride, int x, int y, int w, int h) =>
        table[(y + h) * stride + x + w] - table[y * stride + x + w]
        - table[(y + h) * stride + x] + table[y * stride + x];

    /// <summary>
    /// Multiplies full vector lanes, then adds the leftover elements one by one.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe float Dot(float* row, float* other, int count)
    {
        int i = 0;
        float sum = 0;
        if (Vector.IsHardwareAccelerated && count >= Vector<float>.Count)
        {
            var accumulator = Vector<float>.Zero;
            int step = Vector<float>.Count;
            for (; i <= count - step; i += step)
                accumulator += Unsafe.ReadUnaligned<Vector<float>>(row + i) * Unsafe.ReadUnaligned<Vector<float>>(other + i);
            sum = Vector.Sum(accumulator);
        }
        for (; i < count; i++)
            sum += row[i] * other[i];
        return sum;
    }

    /// Area-average the source pixels overlapping each grid cell. Copies directly at native size.
    /// Writes planar B/G/R floats.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void Resample(ReadOnlySpan<byte> bgra, int width, int height, float[] planes, int gw, int gh)
    {
        int area = gw * gh;
        if (width == gw && height == gh)
        {
            for (int i = 0; i < area; i++)
            {
                planes[i] = bgra[i * 4];
                planes[area + i] = bgra[i * 4 + 1];
                planes[area * 2 + i] = bgra[i * 4 + 2];
            }
            return;
        }
        // Each cell covers sx×sy source pixels, and each pixel counts by its overlap area.
        // Example: width 36 onto 24 cells gives sx 1.5, so cell 1 spans 1.5–3 and takes half of
        // pixel 1 and all of pixel 2.
        double sx = (double)width / gw, sy = (double)height / gh;
        for (int gy = 0; gy < gh; gy++)
        {
            double y0 = gy * sy, y1 = y0 + sy;
            int yFrom = (int)y0, yTo = Math.Min(height - 1, (int)Math.Ceiling(y1) - 1);
            for (int gx = 0; gx < gw; gx++)
            {
                double x0 = gx * sx, x1 = x0 + sx;
                int xFrom = (int)x0, xTo = Math.Min(width - 1, (int)Math.Ceiling(x1) - 1);
                double b = 0, g = 0, r = 0, weight = 0;
                for (int y = yFrom; y <= yTo; y++)
                {
                    double vy = Math.Min(y1, y + 1) - Math.Max(y0, y);
                    int p = (y * width + xFrom) * 4;
                    for (int x = xFrom; x <= xTo; x++, p += 4)
                    {
                        double w = vy * (Math.Min(x1, x + 1) - Math.Max(x0, x));
                        b += bgra[p] * w;
                        g += bgra[p + 1] * w;
                        r += bgra[p + 2] * w;
                        weight += w;
                    }
                }
                int cell = gy * gw + gx;
                // Guards the division if a cell gathers no weight.
                if (weight <= 0) weight = 1;
                planes[cell] = (float)(b / weight);
                planes[area * 1 + cell] = (float)(g / weight);
                planes[area * 2 + cell] = (float)(r / weight);
            }
        }
    }
}
