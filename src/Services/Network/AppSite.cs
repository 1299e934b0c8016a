using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Network;

/// <summary>
/// The program's site, the setting <c>AppUrl</c>: the today files, the update feed and the site's pages. Every
/// reader takes it from here, so one setting with one default points them all (at the server stand-in too).
/// </summary>
public static class AppSite
{
    private const string Default = "https://belvarex.one";

    /// <summary>A path on the site; the setting's trailing slash is dropped, so "site/" never gives "//".</summary>
    public static string Url(string path) => (Config.Get<string>("AppUrl", Default) ?? Default).TrimEnd('/') + path;
}
