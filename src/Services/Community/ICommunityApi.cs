using System.Threading;
using System.Threading.Tasks;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// The community calls the sync and the suggestion sender make, so either can run against
/// something other than the live server.
/// </summary>
public interface ICommunityApi
{
    /// <summary>The accepted fixes for one game and language, changed since <paramref name="since"/> (all when null).</summary>
    Task<CommunityOverlayPage> GetCommunityOverlayAsync(string jwt, string wireGame, string lang, string? since,
        CancellationToken ct);

    /// <summary>Files one suggestion for review.</summary>
    Task SubmitSuggestionAsync(string jwt, CommunitySuggestionRequest request, CancellationToken ct);
}
