namespace GI_Subtitles.Services.Detection;

/// <summary>What <see cref="DialogueAreaFollow.Observe"/> says to do for the client area seen now.</summary>
public enum FollowStep
{
    /// <summary>The area fits the client: read.</summary>
    Read,
    /// <summary>The client has not held still long enough yet.</summary>
    Hold,
    /// <summary>Place an area for the client.</summary>
    Place,
}
