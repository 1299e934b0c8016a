using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Codes;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles;

/// <summary>The one codes poller: the selected game's redeem codes, read on the schedule the Codes.* settings give.</summary>
public partial class App
{
    public static CodesPoller Codes { get; } = new(new BelvarexApiClient().GetRedeemCodesAsync,
        () => GameRegistry.Current.Find(Config.Get<string>("Game", "Genshin"))?.Id,
        schedule: () => CodesSchedule.Resolve(CodesSchedulePins.FromConfig()));
}
