namespace GI_Subtitles.Services.Translation;

/// <summary>
/// Edit distance for text read off the screen: swapping two characters that OCR often takes for
/// each other ('0' and 'o', '1', 'l' and 'i', ...) costs less than any other swap, so a misread
/// line stays closer to its key than a different line does.
/// </summary>
public static class OcrWeightedDistance
{
    /// <summary>The cost of a swap between look-alike characters, or between cases of one letter.</summary>
    private const float ConfusionCost = 0.3f;

    /// <summary>Look-alike pairs, lower case.</summary>
    private static readonly string[] Confusions =
        { "0o", "1l", "1i", "il", "5s", "8b", "6b", "2z", "9g", "9q", "ce", "uv", "|l", "|i", "!l", "!i" };

    private static readonly HashSet<int> Pairs = BuildPairs();

    /// <summary>
    /// The weighted distance between <paramref name="a"/> and <paramref name="b"/>. Once it is sure to
    /// exceed <paramref name="limit"/> the work stops and a value above the limit comes back, so
    /// only "within the limit" answers are exact.
    /// </summary>
    public static float Calculate(ReadOnlySpan<char> a, ReadOnlySpan<char> b, float limit)
    {
        int n = a.Length, m = b.Length;
        // Each character of length difference costs a whole insertion.
        if (Math.Abs(n - m) > limit)
            return limit + 1;
        if (n == 0 || m == 0)
            return Math.Max(n, m);

        // Only cells within the band can stay under the limit: leaving it costs more insertions
        // than the limit allows.
        int band = (int)Math.Min(Math.Max(n, m), Math.Floor(limit) + 1);
        Span<float> rows = m < 256 ? stackalloc float[2 * (m + 1)] : new float[2 * (m + 1)];
        Span<float> prev = rows[..(m + 1)], cur = rows[(m + 1)..];
        for (int j = 0; j <= m; j++)
            prev[j] = j;

        for (int i = 1; i <= n; i++)
        {
            int lo = Math.Max(1, i - band), hi = Math.Min(m, i + band);
            cur[lo - 1] = lo == 1 ? i : float.MaxValue;
            float rowMin = cur[lo - 1];
            for (int j = lo; j <= hi; j++)
            {
                float swap = prev[j - 1] + Cost(a[i - 1], b[j - 1]);
                float del = prev[j] == float.MaxValue ? float.MaxValue : prev[j] + 1;
                float ins = cur[j - 1] == float.MaxValue ? float.MaxValue : cur[j - 1] + 1;
                cur[j] = Math.Min(swap, Math.Min(del, ins));
                if (cur[j] < rowMin) rowMin = cur[j];
            }
            if (hi < m) cur[hi + 1] = float.MaxValue;
            if (rowMin > limit)
                return limit + 1;
            var t = prev; prev = cur; cur = t;
        }
        return prev[m];
    }

    private static float Cost(char x, char y)
    {
        if (x == y) return 0;
        x = char.ToLowerInvariant(x);
        y = char.ToLowerInvariant(y);
        if (x == y) return ConfusionCost;
        return Pairs.Contains(Key(x, y)) ? ConfusionCost : 1;
    }

    private static int Key(char x, char y) => x < y ? x << 16 | y : y << 16 | x;

    private static HashSet<int> BuildPairs()
    {
        var set = new HashSet<int>();
        foreach (var p in Confusions)
            set.Add(Key(p[0], p[1]));
        return set;
    }
}
