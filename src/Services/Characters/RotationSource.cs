namespace GI_Subtitles.Services.Characters;

using System;
using System.Collections.Generic;

/// <summary>
/// Where a rotation comes from, shown beside the badge: a guide's https address and the
/// name of the site that publishes it.
/// </summary>
public static class RotationSource
{
    /// <summary>A guide's own address is short; anything far beyond it is not one.</summary>
    public const int MaxLength = 512;

    /// <summary>
    /// The address only when it is one to show: published over https, a host, and no userinfo,
    /// so a shown address never asks the reader's browser to present anyone's name and password
    /// for it.
    /// </summary>
    public static string Normalize(string url)
    {
        // Whitespace around the address is trimmed before any check, and the trimmed form is what
        // gets returned.
        url = (url ?? "").Trim();
        // Anything longer than MaxLength is rejected before parsing, so a very long string never
        // reaches Uri.
        if (url.Length == 0 || url.Length > MaxLength) return "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        // Only https is kept; http, file and relative addresses all give empty.
        if (u.Scheme != Uri.UriSchemeHttps) return "";
        if (u.UserInfo.Length > 0) return "";
        if (u.Host.Length == 0) return "";
        return url;
    }

    /// <summary>The host, to find a publisher's own name for it.</summary>
    public static string Host(string url)
    {
        // The Uri is built again only from an address that has already parsed, so this constructor
        // does not throw.
        var u = Normalize(url);
        return u is { Length: > 0 } ? new Uri(u).Host.ToLowerInvariant() : "";
    }

    /// <summary>The publisher's own name for a known host; an address we do not recognise
    /// shows its host.</summary>
    public static string SiteName(string url)
    {
        // The host is already in lower case, which matches the ordinal keys of Names.
        var host = Host(url);
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        else if (host.StartsWith("old.", StringComparison.Ordinal)) host = host[4..];
        return Names.TryGetValue(host, out var name) ? name : host;
    }

    static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["keqingmains.com"] = "KQM",
        ["game8.co"] = "Game8",
        ["gamewith.net"] = "GameWith",
        ["mobalytics.gg"] = "Mobalytics",
        ["reddit.com"] = "Reddit",
        ["hoyolab.com"] = "HoYoLAB",
        ["prydwen.gg"] = "Prydwen",
        ["icy-veins.com"] = "Icy Veins",
        ["genshin.gg"] = "genshin.gg",
        ["genshin-builds.com"] = "Genshin Builds",
    };
}
