using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// The overlay's fonts. Source Sans 3 and Inter Tight ship in
/// <c>Assets/Fonts/</c>. Sans is the default. The fallback chains end in
/// <c>Segoe UI</c>, so a face that fails to load degrades to a Windows face
/// rather than to WPF's own default.
/// </summary>
/// <remarks>
/// A bundled name resolves to a chain of pack members: the requested face
/// first, the other bundled face second, then <c>Segoe UI</c>. There is no
/// generic-family tail.
/// </remarks>
public static class OverlayFonts
{
    public const string SourceSans = "Source Sans 3";
    public const string InterTight = "Inter Tight";

    /// <summary>Every name the bundle answers for.</summary>
    public static readonly string[] Bundled = { SourceSans, InterTight };

    /// <summary>
    /// Keys are trimmed before lookup and compared ignoring case, so "inter tight" and "Inter
    /// Tight" share one cached FontFamily.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FontFamily> Cache = new(StringComparer.OrdinalIgnoreCase);

    private static Uri? _packBase;

    /// <summary>
    /// The absolute base of this app's pack URIs
    /// (<c>pack://application:,,,/&lt;assembly&gt;;component/</c>). Created once,
    /// on whatever thread first needs it.
    /// </summary>
    public static Uri PackBase => _packBase ??= CreatePackBase();

    private static Uri CreatePackBase()
    {
        // Make sure the application pack resolver is registered before the
        // pack URI is built.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Application).TypeHandle);
        string assemblyName = typeof(OverlayFonts).Assembly.GetName().Name!;
        // The trailing slash matters: the relative "./Assets/Fonts/" locations built in Resolve
        // combine with this base and land under component/.
        return new Uri($"pack://application:,,,/{assemblyName};component/", UriKind.Absolute);
    }

    public static bool IsBundled(string? name) =>
        name != null && Array.Exists(Bundled, b => string.Equals(b, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A name → the overlay <see cref="FontFamily"/>. Bundled faces
    /// resolve to a pack member (the requested face first, the other bundled
    /// face after it) with <c>Segoe UI</c> behind them; anything else is an
    /// ordinary family from the machine's own store. Blank → Source Sans.
    /// Cached per name.</summary>
    public static FontFamily Resolve(string? name)
    {
        // A blank name maps to Source Sans here, as it does in FaceScale, so the face drawn and
        // the scale applied stay paired.
        string key = string.IsNullOrWhiteSpace(name) ? SourceSans : name.Trim();
        // GetOrAdd may run the factory more than once when threads race, but only one result is
        // kept. The static lambda captures nothing.
        return Cache.GetOrAdd(key, static key =>
        {
            if (!IsBundled(key))
                return new FontFamily(key);
            string other = string.Equals(key, SourceSans, StringComparison.OrdinalIgnoreCase) ? InterTight : SourceSans;
            string requested = string.Equals(key, SourceSans, StringComparison.OrdinalIgnoreCase) ? SourceSans : InterTight;
            // The requested face leads the chain, the other bundled face follows it, then Segoe
            // UI.
            try { return new FontFamily(PackBase, $"./Assets/Fonts/#{requested}, ./Assets/Fonts/#{other}, Segoe UI"); }
            catch (Exception)
            {
                // A corrupt/missing pack must degrade to a Windows face, never
                // throw out of the compositor.
                return new FontFamily("Segoe UI");
            }
        });
    }

    /// <summary>A family from settings → what the overlay should actually draw
    /// with. A family without a base URI that names a bundled face upgrades to
    /// the pack member; everything else passes through untouched.</summary>
    public static FontFamily Resolve(FontFamily? family)
    {
        if (family is null)
            return Resolve((string?)null);
        // A family that already carries a base URI, such as one this class built, is returned as
        // it is rather than looked up again.
        if (family.BaseUri is null && IsBundled(family.Source))
            return Resolve(family.Source);
        return family;
    }

    /// <summary>Scale applied inside the glyph tile, under every native run.
    /// Source Sans 3 runs <c>1.04</c>; Inter Tight runs <c>0.94</c>. Any other
    /// installed family gets <c>1</c>.</summary>
    public static double FaceScale(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            name = SourceSans;
        // Only the two bundled names get a scale. Installed families, and names with different
        // spelling, draw at 1.
        return string.Equals(name.Trim(), SourceSans, StringComparison.OrdinalIgnoreCase) ? 1.04 :
               string.Equals(name.Trim(), InterTight, StringComparison.OrdinalIgnoreCase) ? 0.94 : 1.0;
    }
}
