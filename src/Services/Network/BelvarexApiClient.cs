using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Codes;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Guess;
using GI_Subtitles.Services.Security;

namespace GI_Subtitles.Services.Network;

/// <summary>
/// The program's web back end at the setting <c>ApiUrl</c>: community fixes, suggestions, pack files, redeem codes,
/// the device key and the licence route. The session goes as a bearer token; every failure comes out as one of the
/// <see cref="ApiException"/> types, so callers sort it without reading the message.
/// </summary>
public sealed class BelvarexApiClient : ICommunityApi
{
    /// <summary>One connection pool for all: the callers make a client per call.</summary>
    private static readonly HttpClient Http = new();

    /// <summary>Read per request: the suggestion sender holds one client for the whole run.</summary>
    private static string Base => (Config.Get<string>("ApiUrl", "https://api.subtitle-service.example")
                                   ?? "https://api.subtitle-service.example").TrimEnd('/');

    public async Task<CommunityOverlayPage> GetCommunityOverlayAsync(string jwt, string wireGame, string lang,
        string? since, CancellationToken ct)
    {
        var path = "/api/community/overlay?game=" + Uri.EscapeDataString(wireGame) + "&lang=" + Uri.EscapeDataString(lang)
                   + (since is null ? "" : "&since=" + Uri.EscapeDataString(since));
        return Read<CommunityOverlayPage>(await SendAsync(HttpMethod.Get, path, jwt, null, ct).ConfigureAwait(false))
               ?? CommunityOverlayPage.Empty;
    }

    public Task SubmitSuggestionAsync(string jwt, CommunitySuggestionRequest request, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "/api/community/suggestions", jwt, request, ct);

    /// <summary>This device's file-protection key; null when the server answered with no body.</summary>
    public async Task<FileProtectionKeyResponse?> FetchFileProtectionKeyAsync(string jwt, CancellationToken ct)
        => Read<FileProtectionKeyResponse>(await SendAsync(HttpMethod.Get, "/api/device/file-protection-key", jwt, null, ct)
            .ConfigureAwait(false));

    /// <summary>The licence route: the account's sign-in, answered with the device session or refused.</summary>
    public async Task<LicenseActivation?> ActivateAsync(string email, string password, CancellationToken ct)
        => Read<LicenseActivation>(await SendAsync(HttpMethod.Post, "/api/license/activate", null,
            new { email, password }, ct).ConfigureAwait(false));

    /// <summary>A game's redeem codes (no session needed); an answer that can't be read throws <see cref="CodesFormatException"/>.</summary>
    public async Task<RedeemCodeList> GetRedeemCodesAsync(string game, CancellationToken ct)
        => RedeemCodeList.Parse(await SendAsync(HttpMethod.Get, "/api/codes?game=" + Uri.EscapeDataString(game), null, null, ct)
            .ConfigureAwait(false), game);

    /// <summary>The pack files the server publishes for a game and language, by file name.</summary>
    public async Task<Dictionary<string, FileMetadata>> ListPackFilesAsync(string jwt, string wireGame, string lang,
        CancellationToken ct)
        => Read<Dictionary<string, FileMetadata>>(await SendAsync(HttpMethod.Get, PackPath(wireGame, lang), jwt, null, ct)
            .ConfigureAwait(false)) ?? new();

    /// <summary>One listed file as published: bytes, so what is written is what the listing's hash names.</summary>
    public Task<byte[]> DownloadPackFileAsync(string jwt, string wireGame, string lang, string name, CancellationToken ct)
        => SendForBytesAsync(HttpMethod.Get, PackPath(wireGame, lang) + "/" + Uri.EscapeDataString(name), jwt, null, ct);

    /// <summary>The player's guess-game standing, with the watched boards' reference times (<c>since</c>); null when
    /// the answer holds none.</summary>
    public async Task<GuessStanding> GetGuessStandingAsync(string jwt, string board, string since, CancellationToken ct)
        => GuessStanding.Parse(await SendAsync(HttpMethod.Get, "/api/guess/standing?game=" + Uri.EscapeDataString(board)
            + "&since=" + Uri.EscapeDataString(since), jwt, null, ct).ConfigureAwait(false));

    private static string PackPath(string wireGame, string lang)
        => "/api/packs/" + Uri.EscapeDataString(wireGame) + "/" + Uri.EscapeDataString(lang);

    /// <summary>The server sends secrets base64url-encoded, padding optional.</summary>
    public static byte[] DecodeBase64Url(string value) => Base64Url.DecodeFromChars(value);

    private static T? Read<T>(string body) where T : class
        => string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<T>(body, JsonDefaults.Options);

    private async Task<string> SendAsync(HttpMethod method, string path, string? jwt, object? body, CancellationToken ct)
        => Encoding.UTF8.GetString(await SendForBytesAsync(method, path, jwt, body, ct).ConfigureAwait(false));

    /// <summary>The answer's body on success; otherwise the failure as its exception type.</summary>
    private async Task<byte[]> SendForBytesAsync(HttpMethod method, string path, string? jwt, object? body, CancellationToken ct)
    {
        var baseUrl = Base;
        using var request = new HttpRequestMessage(method, baseUrl + path);
        if (jwt is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options);
        HttpStatusCode status;
        RetryConditionHeaderValue? retryAfter;
        byte[] bytes;
        try
        {
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            (status, retryAfter) = (response.StatusCode, response.Headers.RetryAfter);
            bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return bytes;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // The client's own timeout lands here too: no answer, not a cancellation by the caller.
            throw new ApiUnavailableException($"No answer from {baseUrl}: {ex.Message}", ex);
        }

        var error = ReadError(Encoding.UTF8.GetString(bytes));
        var said = error?.Describe() ?? $"HTTP {(int)status}";
        throw (int)status switch
        {
            401 => new UnauthorizedException(said),
            403 => new ForbiddenException(said),
            429 when retryAfter is not null => new RateLimitedException(Wait(retryAfter)),
            // The inner exception carries the status, so a reader can tell a server fault from no network.
            >= 500 => new ApiUnavailableException("Server error: " + said, new HttpRequestException(said, null, status)),
            _ => new ApiValidationException(status, error),
        };
    }

    private static TimeSpan Wait(RetryConditionHeaderValue retryAfter)
    {
        var wait = retryAfter.Delta ?? (retryAfter.Date - DateTimeOffset.UtcNow) ?? TimeSpan.Zero;
        return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
    }

    /// <summary>The server's error body, or null when it sent none or something else.</summary>
    private static ApiError? ReadError(string body)
    {
        try { return Read<ApiError>(body); }
        catch (JsonException) { return null; }
    }
}
