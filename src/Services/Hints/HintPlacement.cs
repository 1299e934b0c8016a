/*
 * Chooses where a hint card sits inside the game client. TryPlace tries the preferred side and
 * then the other side, each at full size first and then compact. TryKeep keeps a current spot
 * while it stays clear. A candidate only counts if it lies inside the client and its scaled margin
 * touches neither the dialogue box nor any keep-clear rectangle. PanelReserve and GameAreas build
 * such keep-clear rectangles from a panel window and the game's screens.
 */
using System.Drawing;
using GI_Subtitles.Services.Answers;
using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Hints;

public static class HintPlacement
{
    public const double EdgeDip = 16;
    public const double AboveDialogueDip = 24;
    public const double ClearDip = 8;
    public const double LeftTopLimit = 0.42;
    public const double TopShare = 0.04;

    public const string LeftName = "left";
    public const string TopName = "top";

    /// <summary>
    /// Anything other than "top", compared trimmed and case-insensitively, yields Left, and null
    /// does too.
    /// </summary>
    public static HintPlace ParsePlace(string? saved) =>
        string.Equals(saved?.Trim(), TopName, StringComparison.OrdinalIgnoreCase)
            ? HintPlace.Top : HintPlace.Left;

    public static string NameOf(HintPlace place) => place == HintPlace.Top ? TopName : LeftName;

    public static bool TryPlace(in HintScene scene, HintPlace first, Size full, Size compact, out HintPlaced placed)
    {
        HintPlace other = first == HintPlace.Left ? HintPlace.Top : HintPlace.Left;
        return TryAt(scene, first, full, compact, out placed) || TryAt(scene, other, full, compact, out placed);
    }

    /// <summary>
    /// Clear current bounds come back unchanged. Otherwise placement restarts from the current
    /// side, so the card may switch side or size.
    /// </summary>
    public static bool TryKeep(in HintScene scene, HintPlaced current, Size full, Size compact, out HintPlaced placed)
    {
        placed = current;
        return IsClear(scene, current.Bounds) || TryPlace(scene, current.Place, full, compact, out placed);
    }

    private static bool TryAt(in HintScene scene, HintPlace place, Size full, Size compact, out HintPlaced placed)
    {
        if (TryBounds(scene, place, full, out Rectangle bounds))
        {
            placed = new HintPlaced(place, false, bounds);
            return true;
        }
        // An empty compact size means there is no compact layout, so only full size is tried.
        if (!compact.IsEmpty && TryBounds(scene, place, compact, out bounds))
        {
            placed = new HintPlaced(place, true, bounds);
            return true;
        }
        placed = default;
        return false;
    }

    private static bool TryBounds(in HintScene scene, HintPlace place, Size card, out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        Rectangle client = scene.Client;
        // The negated comparison also rejects a NaN scale.
        if (card.Width <= 0 || card.Height <= 0 || client.Width <= 0 || client.Height <= 0 || !(scene.Scale > 0))
            return false;

        int x, y;
        if (place == HintPlace.Top)
        {
            x = client.Left + (client.Width - card.Width) / 2;
            // The card is centred horizontally, 4% of the client height down; for example, height
            // 1000 gives top + 40.
            y = client.Top + (int)Math.Round(client.Height * TopShare);
        }
        else
        {
            x = client.Left + (int)Math.Round(EdgeDip * scene.Scale);
            if (scene.Dialogue.IsEmpty)
                y = client.Top + (client.Height - card.Height) / 2;
            else
            {
                // The card sits 24 scaled dips above the dialogue box. For example, dialogue top
                // 800, scale 1.5 and card height 200 give y = 800 - 36 - 200 = 564. The side fails
                // if y rises above 42% of the client height.
                y = scene.Dialogue.Top - (int)Math.Round(AboveDialogueDip * scene.Scale) - card.Height;
                if (y < client.Top + client.Height * LeftTopLimit)
                    return false;
            }
        }

        var candidate = new Rectangle(x, y, card.Width, card.Height);
        if (!IsClear(scene, candidate))
            return false;
        bounds = candidate;
        return true;
    }

    public static bool IsClear(in HintScene scene, Rectangle card)
    {
        // Contains requires the whole card to lie inside the client.
        if (card.IsEmpty || !scene.Client.Contains(card))
            return false;

        // The margin rounds up, so scale 1.25 gives 10 pixels per side; a negative scale gives no
        // margin.
        int margin = (int)Math.Ceiling(ClearDip * Math.Max(0, scene.Scale));
        Rectangle need = Rectangle.Inflate(card, margin, margin);
        if (!scene.Dialogue.IsEmpty && need.IntersectsWith(scene.Dialogue))
            return false;
        if (scene.KeepClear != null)
            foreach (Rectangle blocker in scene.KeepClear)
                if (!blocker.IsEmpty && need.IntersectsWith(blocker))
                    return false;
        return true;
    }

    public static Rectangle PanelReserve(Rectangle window, bool growsUpward, int maxPanelWidth, int maxPanelHeight)
    {
        if (window.Width <= 0 || window.Height <= 0)
            return Rectangle.Empty;
        // A positive panel maximum caps the width, and the reserve is centred on the window.
        int width = maxPanelWidth > 0 ? Math.Min(window.Width, maxPanelWidth) : window.Width;
        // The height is never below the panel maximum, so the reserve can extend past the window,
        // upward from its bottom or downward from its top.
        int height = Math.Max(window.Height, maxPanelHeight);

        return new Rectangle(window.Left + (window.Width - width) / 2,
            growsUpward ? window.Bottom - height : window.Top,
            width, height);
    }

    public static List<Rectangle> GameAreas(GameDesktop? desktop, Rectangle client, bool staminaReaderOn)
    {
        var areas = new List<Rectangle>(2);
        if (desktop == null)
            return areas;

        if (AnswerGeometry.TryPlace(desktop.Answers, client, out Rectangle answers, out _))
            areas.Add(answers);
        // The answer area is added whether or not the stamina reader is on; stamina and assist
        // areas are added only when it is on.
        if (!staminaReaderOn)
            return areas;

        Rectangle searched = StaminaLocator.SearchArea(client, desktop.StaminaScreen);
        if (!searched.IsEmpty)
            areas.Add(searched);

        // Assist marks are added only when the checked condition holds for this client size; null
        // screens contribute nothing.
        if (desktop.Assist?.Screens != null && AssistGeometry.IsChecked(desktop.Assist.Checked, client.Size))
            foreach (GameAssistScreen screen in desktop.Assist.Screens.Values)
                foreach (var anchor in screen?.Anchors ?? Array.Empty<GameAssistAnchor>())
                    if (AssistGeometry.TryPlace(anchor, desktop.Assist.Canvas, client, 2, out Rectangle mark))
                        areas.Add(mark);

        return areas;
    }
}
