/*
 * Builds ranked-lobby and play links, using Polish paths when the UI language begins with "pl" in
 * any case and English paths otherwise, including for null.
 */
using System;

namespace GI_Subtitles.Services.Guess;

public static class GuessLinks
{
    public const string Host = "guess-hub.example";

    public static string RankedLobby(string? uiLanguage) => IsPolish(uiLanguage) ? "https://guess-hub.example/pl/zgadnij/rankingowa/" : "https://guess-hub.example/guess/ranked/";

    public static string Play(string? uiLanguage) => IsPolish(uiLanguage) ? "https://guess-hub.example/pl/zgadnij/" : "https://guess-hub.example/guess/";

    /// <summary>
    /// Host matching ignores case; http, relative or unparsable URLs, and null, all return false.
    /// </summary>
    public static bool IsSitePage(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase);

    private static bool IsPolish(string? lang) => lang is not null && lang.StartsWith("pl", StringComparison.OrdinalIgnoreCase);
}
