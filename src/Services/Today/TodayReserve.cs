namespace GI_Subtitles.Services.Today;

/// <summary>A reserve's result: how much has been gained towards its cap.</summary>
public sealed record TodayReserve(string Name, int Gained, int Max)
{
    /// <summary>At the cap.</summary>
    public bool AtCap => Gained >= Max;
}
