using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Views.Shell
{
    /// <summary>
    /// The two Dashboard figures that come from the Belvarex API rather than this PC: the newest
    /// dictionary (pack) versions per title, and the "What's new" block (the latest release headline
    /// plus the lines that come with it). Both are fetched at most once per process (the release note
    /// once per language); reopening the dashboard shows the same figures the user already saw.
    /// A network, status or parse failure comes back as "nothing" (null), which keeps the rest of the
    /// dashboard usable when the API is down.
    /// </summary>
    public static class DashboardFeeds
    {
        /// <summary>
        /// One client for the process: the six-second timeout and the Belvarex/{version} user agent
        /// are set once here, and every feed request reuses it.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();
        /// <summary>
        /// One task per lowercased language key, and the comparer ignores case, so "PL" and "pl"
        /// share a single request.
        /// </summary>
        private static readonly Dictionary<string, Task<ReleaseNote?>> _notes = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new();
        /// <summary>
        /// Null until the first call; after that it holds the same task, including a finished one
        /// that resulted in null, so a failed fetch is not retried in this process.
        /// </summary>
        private static Task<IReadOnlyList<LatestPack>?>? _packs;

        private static HttpClient CreateClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            // The informational version feeds the user agent; it is "dev" when the assembly has no
            // such attribute.
            var version = typeof(DashboardFeeds).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"Belvarex/{version}");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return http;
        }

        /// <summary>
        /// The trailing slash is trimmed so that appending "/api/..." never gives a double slash. A
        /// null config value falls back to the default base.
        /// </summary>
        private static string ApiBase => (Config.Get<string>("ApiUrl", "https://api.subtitle-service.example")
                                          ?? "https://api.subtitle-service.example").TrimEnd('/');

        /// <summary>Newest dictionary version per (game, language), from the anonymous
        /// /api/app/supported-versions read — one request per process, shared by every caller.
        /// Null = none for any reason. Never throws.</summary>
        /// <remarks>
        /// A started Task rather than an async method: Task.Run owns a pool thread from the first
        /// instruction, so the caller's (UI) thread never runs any part of the request; the public
        /// surface stays Task-returning and callers stay non-blocking (the "never throws" contract is
        /// kept by FetchPacksAsync's own catch-all).
        /// </remarks>
        public static Task<IReadOnlyList<LatestPack>?> LatestPacksAsync()
        {
            lock (Gate)
            {
                // The lock makes check-and-create atomic, so two callers that race still share one
                // request.
                return _packs ??= Task.Run<IReadOnlyList<LatestPack>?>(FetchPacksAsync);
            }
        }

        /// <summary>The newest release headline for the given dictionary language. Null = none for any
        /// reason. Never throws.</summary>
        public static Task<ReleaseNote?> LatestReleaseNoteAsync(string? language)
        {
            // A blank language falls back to "pl". Lowercasing makes the key match the form that
            // is sent in the query string.
            var lang = string.IsNullOrWhiteSpace(language) ? "pl" : language.ToLowerInvariant();
            lock (Gate)
            {
                if (!_notes.TryGetValue(lang, out var task))
                {
                    // The task is stored before it completes, so later callers await the same
                    // request and do not start another.
                    _notes[lang] = task = Task.Run<ReleaseNote?>(() => FetchNoteAsync(lang));
                }
                return task;
            }
        }

        private static async Task<IReadOnlyList<LatestPack>?> FetchPacksAsync()
        {
            try
            {
                // This eight-second token comes on top of the client's six-second Timeout, so the
                // shorter of the two ends the request.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var doc = JsonDocument.Parse(await Http
                    .GetStringAsync(ApiBase + "/api/app/supported-versions", cts.Token)
                    .ConfigureAwait(false));
                // An empty "items" array parses to an empty list, not null, so callers tell "no
                // packs" apart from "unavailable".
                return ParsePacks(doc.RootElement);
            }
            catch (Exception ex)
            {
                // Informational only: outage / timeout / unexpected shape.
                Logger.Log.Info($"Dashboard: latest pack versions unavailable ({ex.GetType().Name}: {ex.Message}).");
                // This null is cached in _packs for the rest of the process.
                return null;
            }
        }

        private static async Task<ReleaseNote?> FetchNoteAsync(string lang)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                // limit=1 asks for one bundle, but ParseNote still skips items with no release_id.
                var url = ApiBase + "/api/app/release-notes?language=" + Uri.EscapeDataString(lang) + "&limit=1";
                using var doc = JsonDocument.Parse(await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false));
                return ParseNote(doc.RootElement);
            }
            catch (Exception ex)
            {
                Logger.Log.Info($"Dashboard: release notes unavailable ({ex.GetType().Name}: {ex.Message}).");
                return null;
            }
        }

        /// <summary>{"items":[{"game":..,"language":..,"pack_version":..,"game_version":..},...]} → rows;
        /// tolerant of missing/extra members, requires both "game" and "pack_version" to call it usable.</summary>
        public static IReadOnlyList<LatestPack> ParsePacks(JsonElement root)
        {
            var list = new List<LatestPack>();
            // A missing or non-array "items" gives an empty list, never an exception.
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var item in items.EnumerateArray())
            {
                var game = Str(item, "game");
                var pack = Str(item, "pack_version");
                // A row with no game or no pack version is skipped silently, so the list may be
                // shorter than the array.
                if (string.IsNullOrEmpty(game) || string.IsNullOrEmpty(pack))
                {
                    continue;
                }
                list.Add(new LatestPack { Game = game, Language = Str(item, "language"),
                                          PackVersion = pack, GameVersion = Str(item, "game_version") });
            }
            return list;
        }

        /// <summary>Newest release headline for the dashboard: the first item of
        /// {"items":[bundle,...]} that carries a release_id. Null when the array is missing/empty or
        /// no item carries a release_id.</summary>
        public static ReleaseNote? ParseNote(JsonElement root)
        {
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            foreach (var item in items.EnumerateArray())
            {
                var releaseId = Str(item, "release_id");
                if (string.IsNullOrEmpty(releaseId))
                {
                    continue;
                }
                // A missing or non-integer published_at becomes 0. That maps to
                // DateTimeOffset.MinValue below, which stands for "unknown date".
                var publishedAt = item.TryGetProperty("published_at", out var ts) && ts.ValueKind == JsonValueKind.Number && ts.TryGetInt64(out var unix)
                    ? unix : 0L;
                // new_lines is read only from a "facts" object; anything else counts as 0.
                var newLines = item.TryGetProperty("facts", out var facts) && facts.ValueKind == JsonValueKind.Object
                               && facts.TryGetProperty("new_lines", out var nl) && nl.ValueKind == JsonValueKind.Number && nl.TryGetInt64(out var count) ? count : 0L;
                var tagline = item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Object
                    ? Str(content, "tagline") : null;

                return new ReleaseNote
                {
                    ReleaseId = releaseId,
                    Slug = Str(item, "slug"),
                    Game = Str(item, "game"),
                    GameVersion = Str(item, "game_version"),
                    Kind = Str(item, "kind"),
                    Tagline = tagline,
                    NewLines = newLines,
                    PublishedAt = publishedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(publishedAt) : DateTimeOffset.MinValue
                };
            }
            return null;
        }

        /// <summary>A member's string value, or null when missing / not a string (null literals are
        /// treated as missing too). No coercion of other types.</summary>
        private static string? Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
