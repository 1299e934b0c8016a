namespace GI_Subtitles.Views.Shell;

/// <summary>Why the onboarding runs; a rerun closes with success whatever step it reached.</summary>
public enum OnboardingMode
{
    Rerun
}
