using System.Drawing;

namespace GI_Subtitles.Services.Answers;

/// Where the answer cells of one dialogue frame sit, placed from the game's recorded measurements.
public static class AnswerGeometry
{
    /// <summary>Whether recorded measurements exist for this game and were checked for the
    /// client's shape. A sidecar without them is not usable.</summary>
    public static AnswerAvailability Availability(Games.GameAnswers answers, Size client)
    {
        // Unusable data takes precedence, so a game lacking measurements never reports
        // NotForShape.
        if (!IsUsable(answers))
            return AnswerAvailability.NotForGame;
        return Assist.AssistGeometry.IsChecked(answers.Checked, client)
            ? AnswerAvailability.Available
            : AnswerAvailability.NotForShape;
    }

    /// Recorded measurements that could drive a placement at all.
    private static bool IsUsable(Games.GameAnswers answers) =>
        answers?.Canvas is { } canvas && answers.Checked != null
            && Assist.AssistGeometry.FitsCanvas(answers.Box, canvas)
            && answers.Ink is { Level: > 0 and < 255, LineHeight: > 0 }
            && answers.PillPad >= 0;

    public static bool TryPlace(Games.GameAnswers answers, Rectangle client, out Rectangle box, out double scale)
    {
        box = Rectangle.Empty;
        scale = 0;
        // Scale is derived only after placement succeeds, so a false return always leaves box
        // empty and scale 0.
        if (Availability(answers, client.Size) != AnswerAvailability.Available)
            return false;
        if (!Assist.AssistGeometry.TryPlace(answers.Box, answers.Canvas, client, 0, out box))
            return false;
        scale = Assist.AssistGeometry.Scale(answers.Canvas, client.Size);
        return true;
    }
}
