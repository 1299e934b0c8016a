/*
 * Tests the community-suggestion path against a local HTTP server (Loopback), whose constructor
 * sets the process-wide ApiUrl setting to its own port, so each test creates it before building
 * any client. One test maps HTTP answers to send outcomes, one downloads the overlay and reads it
 * back through translation layers, and one checks that a queued item stays queued when no session
 * token exists. The "config" collection is shared with other tests that write the same global
 * Config.
 */
using GI_Subtitles.Services.Security;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Network;

namespace Kaption.Tests;

/// <summary>Behind the licence: the sender, the sync and the queue, each with the test's own session value.</summary>
[Collection("config")]
public class CommunityTests
{
    /// <summary>
    /// One fixed suggestion, reused by the sender test and the queue test; neither test changes it.
    /// </summary>
    private static readonly PendingSuggestion Item = new() { Game = "genshin", Lang = "pl", EnText = "Hello", SuggestedText = "Cześć" };

    [Fact]
    public async Task A_suggestion_ends_as_the_sender_sorts_the_answer()
    {
        // Created first, because its constructor points ApiUrl at the port that every send below
        // reaches.
        using var server = new Loopback();
        var sender = new ApiSuggestionSender(new BelvarexApiClient(), () => "session-1");
        // Sets the server's next answer, sends the same item, and flattens the result so that each
        // expectation fits in one Assert.Equal.
        async Task<(SendOutcome, string, TimeSpan?)> Send(int status, string body = "", string? retryAfter = null)
        {
            (server.Status, server.Body, server.RetryAfter) = (status, body, retryAfter);
            var r = await sender.SendAsync(Item, default);
            return (r.Outcome, r.Error, r.NotBefore);
        }

        Assert.Equal((SendOutcome.Sent, "", null), await Send(200));
        // A 409 conflict is handled like success: Sent, with no error and no NotBefore.
        Assert.Equal((SendOutcome.Sent, "", null), await Send(409));
        // A 429 with Retry-After "90" becomes RetryLater with a NotBefore of 90 seconds.
        Assert.Equal((SendOutcome.RetryLater, "rate limited", TimeSpan.FromSeconds(90)), await Send(429, retryAfter: "90"));
        // On 422 the JSON error and message fields are joined after the status to form the
        // Rejected error text.
        Assert.Equal((SendOutcome.Rejected, "HTTP 422: too_long: Keep it shorter.", null),
            await Send(422, """{"error":"too_long","message":"Keep it shorter."}"""));
        // A 401 is retryable rather than rejected, and it carries no NotBefore.
        Assert.Equal((SendOutcome.RetryLater, "HTTP 401", null), await Send(401));
        // ApiUrl now names a port with no listener, so the send cannot connect and ends as
        // RetryLater, although the server's status is still 200.
        Config.Set("ApiUrl", "http://127.0.0.1:" + Loopback.FreePort());
        Assert.Equal((SendOutcome.RetryLater, "offline or server error", null), await Send(200));
    }

    [Fact]
    public async Task The_overlay_download_writes_the_community_file_the_layers_resolve()
    {
        using var server = new Loopback
        {
            Body = """{"entries":[{"en":"Hello","target":"Cześć","acceptedAt":"2024-05-01T10:00:00Z"}],"until":"2024-05-01T10:00:00Z","full":true}""",
        };
        // A unique folder for each run, so that no older file changes the count or the lookup.
        var dir = Path.Combine(TestData.Root, "overlay-" + Guid.NewGuid().ToString("N"));
        TranslationLayers Layers() => new("Genshin", "genshin", "pl", Path.Combine(dir, "overrides.pl.json"), Path.Combine(dir, "community.pl.json"));

        // RefreshOverlayAsync returns the number of entries written, which is 1 for this body.
        Assert.Equal(1, await CommunitySync.RefreshOverlayAsync(new BelvarexApiClient(), "session-1", Layers(), default));
        // A new instance rather than the one that was passed in, so the resolved text has to come
        // from the file on disk and not from memory.
        var read = Layers();
        read.EnsureLoaded();
        Assert.Equal("Cześć", read.Resolve("Hello", "pack line"));
    }

    [Fact]
    public async Task Without_an_activation_nothing_is_sent_and_the_queue_keeps_the_item()
    {
        using var server = new Loopback();
        var queue = new SuggestionQueue(Path.Combine(TestData.Root, Guid.NewGuid().ToString("N"), "community-queue.json"));
        // App.LicenseService is this holder; App itself is a WPF type that doesn't load on Linux.
        var licence = new LicenseService();
        var submitter = new SuggestionSubmitter(queue,
            new ApiSuggestionSender(new BelvarexApiClient(), () => licence.CurrentActivation?.DeviceSessionJwt),
            scheduleRetries: false);
        queue.Enqueue(Item);

        // The licence holder has no activation, so the session getter yields null; nothing is
        // sent, the item keeps LastError "not signed in", and the server records no request.
        Assert.Equal(0, await submitter.FlushAsync(default));
        Assert.Equal("not signed in", queue.Items.Single().LastError);
        Assert.Empty(server.Got);
    }
}
