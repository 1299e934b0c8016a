using System.Threading;
using System.Threading.Tasks;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// One send attempt for a queued suggestion, so <see cref="SuggestionSubmitter"/> can be driven
/// without the network.
/// </summary>
public interface ISuggestionSender
{
    /// <summary>Sends <paramref name="suggestion"/> and says what the queue should do with it.</summary>
    Task<SendResult> SendAsync(PendingSuggestion suggestion, CancellationToken ct);
}
