using System.Collections.Generic;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// Step order follows the enum values, so Index and Advance/Back assume the list mirrors the enum.
/// </summary>
public sealed class OnboardingFlow(OnboardingMode mode)
{
    public static readonly IReadOnlyList<OnboardingStep> Steps =
    [
        OnboardingStep.Welcome,
        OnboardingStep.Game,
        OnboardingStep.SignIn,
        OnboardingStep.Prepare,
        OnboardingStep.Done
    ];

    public OnboardingMode Mode { get; } = mode;
    public OnboardingStep Step { get; private set; } = OnboardingStep.Welcome;

    public bool EulaAccepted { get; set; }
    public string? Game { get; set; }
    public bool RegionSet { get; set; }
    public bool SignedIn { get; set; }
    public bool KeyReady { get; set; }
    public bool PackSettled { get; set; }
    public bool KeyFailed { get; set; }

    public int Index => (int)Step;
    public bool IsFirst => Step == OnboardingStep.Welcome;
    public bool IsLast => Step == OnboardingStep.Done;

    public bool CanAdvance => Step switch
    {
        OnboardingStep.Welcome => EulaAccepted,
        OnboardingStep.Game => !string.IsNullOrEmpty(Game),
        OnboardingStep.SignIn => SignedIn,
        OnboardingStep.Prepare => KeyReady && PackSettled,
        _ => true
    };

    /// <summary>
    /// Welcome, Prepare and Done allow no going back.
    /// </summary>
    public bool CanGoBack
        => Step is OnboardingStep.Game or OnboardingStep.SignIn;

    public bool Advance()
    {
        if (!CanAdvance || IsLast) return false;
        Step = (OnboardingStep)((int)Step + 1);
        return true;
    }

    public bool Back()
    {
        if (!CanGoBack) return false;
        Step = (OnboardingStep)((int)Step - 1);
        return true;
    }

    /// Skips to a step reached in an earlier pass
    /// Cannot climb past the gates still ahead
    public bool GoTo(OnboardingStep target)
    {
        // Only backward jumps, and only from SignIn or earlier.
        if ((int)target >= (int)Step || (int)Step > (int)OnboardingStep.SignIn) return false;
        Step = target;
        return true;
    }

    /// Closing at Done wasn't a skip, so report full success
    public int ExitCodeIfClosed => Mode == OnboardingMode.Rerun ? 0
        : !EulaAccepted ? 2
        : !SignedIn ? 1
        : !KeyReady ? 3
        : 0;

    // A user with a valid stored rect against this desktop keeps it unless they ask
    public static bool ShouldAutoDetectRegion(bool savedRegionValid, bool userAsked)
        => userAsked || !savedRegionValid;

    /// Reached end-to-end (or skipped), shown once per account
    /// SetupDismissed is written by the caller when it's done
    public static bool IsFirstRunNeeded(bool setupCompleted, bool setupDismissed)
        => !setupCompleted && !setupDismissed;

    public static bool IsFirstRunNeeded()
        => IsFirstRunNeeded(
            GI_Subtitles.Core.Config.Config.Get<bool>("SetupCompleted", false),
            GI_Subtitles.Core.Config.Config.Get<bool>("SetupDismissed", false));
}
