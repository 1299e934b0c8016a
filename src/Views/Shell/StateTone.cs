namespace GI_Subtitles.Views.Shell;

/// <summary>The tint of a state message: Neutral uses the accent brushes, Problem the error brushes.</summary>
public enum StateTone
{
    Neutral,
    Problem
}
