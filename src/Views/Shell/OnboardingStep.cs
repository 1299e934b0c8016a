namespace GI_Subtitles.Views.Shell;

/// <summary>The onboarding steps; the values are the step order the flow advances through.</summary>
public enum OnboardingStep
{
    Welcome,
    Game,
    SignIn,
    Prepare,
    Done
}
