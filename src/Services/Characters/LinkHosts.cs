namespace GI_Subtitles.Services.Characters;

/// <summary>
/// Which source a link comes from, for its chip: a key per known host and a one-letter
/// monogram; unknown hosts are generic.
/// </summary>
public static class LinkHosts
{
    public const string Generic = "link";
    public const string YouTube = "youtube";

    // Host, the source's key, and the monogram shown for it.
    private static readonly (string Host, string Key, string Monogram)[] Known =
    {
        ("game8.co", "game8", "8"),
        ("game8.jp", "game8", "8"),
        ("keqingmains.com", "kqm", "K"),
        ("fandom.com", "fandom", "F"),
        ("hoyolab.com", "hoyolab", "H"),
        ("prydwen.gg", "prydwen", "P"),
        ("reddit.com", "reddit", "r"),
        ("youtube.com", "youtube", ""),
        ("youtu.be", "youtube", ""),
    };

    public static string KeyFor(string? url) => Find(url).Key;
    public static string MonogramFor(string? url) => Find(url).Monogram;

    private static (string Key, string Monogram) Find(string? url)
    {
        // Relative or malformed URLs, and those without a host, fall to the generic chip.
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            return (Generic, "");
        }
        var host = uri.Host.ToLowerInvariant();
        foreach (var (known, key, monogram) in Known)
        {
            // Matches the host or any subdomain, so "genshin-impact.fandom.com" maps to fandom,
            // while "notreddit.com" does not.
            if (host == known || host.EndsWith("." + known, StringComparison.Ordinal)) { return (key, monogram); }
        }
        return (Generic, "");
    }
}
