namespace GI_Subtitles.Views.Shell;

/// <summary>Why the onboarding runs; a rerun closes with success whatever step it reached.</summary>
public enum OnboardingMode
{
    /// <summary>The first start: closing it early writes SetupDismissed, so it isn't offered again.</summary>
    FirstRun,
    Rerun
}
