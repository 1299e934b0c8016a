namespace GI_Subtitles.Services.Detection;

/// <summary>What <see cref="DialogueAreaReconcile.Decide"/> says to do with the saved area.</summary>
public enum AreaAction
{
    Keep,
    Place,
    Wait,
    Widen,
}
