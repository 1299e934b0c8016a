/*
 * Tests the program's HTTP API client and the services built on it against a local server. It
 * checks the request a suggestion sends, how each failing status becomes a typed exception, and
 * the overlay query and the page it reads back. It also checks that a refused sign-in or an
 * unsaved device key leaves nothing kept, and that the character catalog tells a readable file
 * from an unreadable or absent one.
 */
using System.Net;
using System.Text.Json.Nodes;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Security;
using GI_Subtitles.Views.Shell;

namespace Kaption.Tests;

/// <summary>
/// Shares the config collection, so these tests do not run in parallel with others that change
/// settings such as the API URL.
/// </summary>
[Collection("config")]
public class BackEndTests
{
    /// <summary>
    /// One suggestion reused by every request. It has no speaker, so the sent body should have
    /// none.
    /// </summary>
    private static readonly CommunitySuggestionRequest Suggestion = CommunitySuggestionRequest.From(new PendingSuggestion
        { Game = "genshin", Lang = "pl", EnText = "Hello", SuggestedText = "Cześć" });

    [Fact]
    public async Task A_suggestion_goes_with_the_session_as_bearer_token()
    {
        using var server = new Loopback();
        await new BelvarexApiClient().SubmitSuggestionAsync("session-1", Suggestion, default);

        // Exactly one request arrives, and it carries the session as its bearer token.
        var got = server.Got.Single();
        Assert.Equal(("POST", "/api/community/suggestions", "Bearer session-1"), (got.Method, got.Path, got.Auth));
        var body = JsonNode.Parse(got.Body)!;
        Assert.Equal("Hello", (string?)body["enText"]);
        Assert.Null(body["speaker"]);
    }

    [Fact]
    public async Task Each_failure_becomes_the_exception_its_callers_sort()
    {
        using var server = new Loopback();
        // Sets the next response's status, body and Retry-After, expects a submission to throw
        // some ApiException, and returns it for the type checks.
        async Task<ApiException> Fail(int status, string body = "", string? retryAfter = null)
        {
            (server.Status, server.Body, server.RetryAfter) = (status, body, retryAfter);
            return await Assert.ThrowsAnyAsync<ApiException>(() => new BelvarexApiClient().SubmitSuggestionAsync("s", Suggestion, default));
        }

        Assert.Equal(HttpStatusCode.Conflict, Assert.IsType<ApiValidationException>(await Fail(409)).StatusCode);
        // A 422 body's error code and message are joined as "code: message".
        Assert.Equal("too_long: Keep it shorter.",
            Assert.IsType<ApiValidationException>(await Fail(422, """{"error":"too_long","message":"Keep it shorter."}""")).Message);
        // A 429 with a Retry-After of 120 becomes RateLimitedException carrying a 120 s wait.
        Assert.Equal(TimeSpan.FromSeconds(120), Assert.IsType<RateLimitedException>(await Fail(429, retryAfter: "120")).RetryAfter);
        // Without Retry-After a 429 stays a plain rejection, which the sender gives its own wait.
        Assert.Equal(HttpStatusCode.TooManyRequests, Assert.IsType<ApiValidationException>(await Fail(429)).StatusCode);
        Assert.IsType<UnauthorizedException>(await Fail(401));
        Assert.IsType<ForbiddenException>(await Fail(403));
        // A 503 counts as unavailable, with the underlying HttpRequestException and its status
        // kept as the inner exception.
        var down = Assert.IsType<ApiUnavailableException>(await Fail(503));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, Assert.IsType<HttpRequestException>(down.InnerException).StatusCode);

        // Points the configured API URL at a free local port, which the test expects nothing to
        // answer. The failed connection is also reported as unavailable.
        Config.Set("ApiUrl", "http://127.0.0.1:" + Loopback.FreePort());
        Assert.IsType<ApiUnavailableException>(
            await Assert.ThrowsAnyAsync<ApiException>(() => new BelvarexApiClient().SubmitSuggestionAsync("s", Suggestion, default)));
    }

    [Fact]
    public async Task The_overlay_is_asked_since_the_last_stamp_and_read_into_a_page()
    {
        using var server = new Loopback
        {
            Body = """{"entries":[{"en":"Hello","target":"Cześć","acceptedAt":"2024-05-01T10:00:00Z"}],"until":"2024-05-02T00:00:00Z","full":false}""",
        };
        // The since stamp is sent URL-encoded, with each colon written as %3A.
        var page = await new BelvarexApiClient().GetCommunityOverlayAsync("s", "genshin", "pl", "2024-04-01T00:00:00Z", default);

        Assert.Equal("/api/community/overlay?game=genshin&lang=pl&since=2024-04-01T00%3A00%3A00Z", server.Got.Single().Path);
        Assert.Equal(("Hello", "Cześć"), (page.Entries.Single().En, page.Entries.Single().Target));
        Assert.Equal(("2024-05-02T00:00:00Z", false), (page.Until, page.Full));
    }

    [Fact]
    public async Task Without_an_activation_nothing_is_kept_neither_from_a_refused_sign_in_nor_a_fetched_key()
    {
        // Sign-in gets a 403 with an error body.
        using var server = new Loopback { Status = 403, Body = """{"error":"refused","message":"No licence here."}""" };
        var license = new LicenseService();
        Assert.Equal("Sign-in was refused. Check your email and password.",
            await license.ActivateAsync("a@example.org", "pw", (_, text) => text!));
        Assert.Null(license.CurrentActivation);

        (server.Status, server.Body) = (200, """{"deviceSecretB64":"AAEC_w","version":2,"pbkdfIterations":1000}""");
        Assert.Equal("Couldn't save the key on this PC. Restart Belvarex and sign in again.",
            await DeviceKeyBootstrap.FetchAsync(license, "session-1", (_, text) => text!));
        Assert.Null(license.FileProtectionKey);
        Assert.Equal("Bearer session-1", server.Got.Last().Auth);
    }

    [Fact]
    public async Task Character_data_is_read_when_plain_and_missing_is_told_from_protected()
    {
        // One game gets a plain JSON catalog, another a file of raw bytes, and a third no file at
        // all.
        Directory.CreateDirectory(GameDataPaths.GameDir("kp-plain"));
        File.WriteAllText(GameDataPaths.CharactersJson("kp-plain"),
            """{"schema":1,"game":"kp-plain","characters":[{"id":"1","name":"Amber"}]}""");
        Directory.CreateDirectory(GameDataPaths.GameDir("kp-locked"));
        File.WriteAllBytes(GameDataPaths.CharactersJson("kp-locked"), new byte[] { 0x4B, 0x50, 0x01, 0xC3, 0x9F, 0x12, 0x7E });

        Assert.Equal("Amber", (await CharacterCatalogService.GetAsync("kp-plain")).Characters.Single().Name);
        // Loading the other two only sets their states; their results are not checked.
        await CharacterCatalogService.GetAsync("kp-locked");
        await CharacterCatalogService.GetAsync("kp-missing");
        Assert.Equal((CatalogLoadState.Loaded, CatalogLoadState.Unreadable, CatalogLoadState.Missing),
            (CharacterCatalogService.StateOf("kp-plain"), CharacterCatalogService.StateOf("kp-locked"), CharacterCatalogService.StateOf("kp-missing")));
    }
}
