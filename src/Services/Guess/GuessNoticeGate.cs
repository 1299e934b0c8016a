using System.Runtime.InteropServices;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Views.Shell;
namespace GI_Subtitles.Services.Guess;
/// <summary>
/// The rules a notice must pass before it is shown: switched on, not already shown today, not while a translation
/// is running, not over a game, and only while Windows accepts notifications.
/// </summary>
public static class GuessNoticeGate
{
	/// <summary>
	/// The <c>SHQueryUserNotificationState</c> value <c>QUNS_ACCEPTS_NOTIFICATIONS</c>. Any other value holds the
	/// notice back.
	/// </summary>
	public const int QunsAcceptsNotifications = 5;

	/// <summary>The value used when the query fails.</summary>
	public const int QunsUnknown = 0;

	[DllImport("shell32.dll")]
	private static extern int SHQueryUserNotificationState(out int state);

	/// <summary>The first rule the notice fails, or <see cref="GuessGateResult.Show"/>.</summary>
	public static GuessGateResult Check(bool enabled, string? lastShownDay, string today, bool translating, bool gameInFront, int quns)
	{
		if (!enabled) return GuessGateResult.Disabled;
		// An empty or missing last day never counts as today.
		if (!string.IsNullOrEmpty(lastShownDay) && string.Equals(lastShownDay, today, StringComparison.Ordinal)) return GuessGateResult.ShownToday;
		if (translating) return GuessGateResult.Translating;
		if (gameInFront) return GuessGateResult.GameInFront;
		// Only the accepts-notifications state lets a notice through; a failed query gives 0 and
		// holds it back.
		if (quns != QunsAcceptsNotifications) return GuessGateResult.WindowsBusy;
		return GuessGateResult.Show;
	}

	/// <summary>Whether the notice passes every rule.</summary>
	public static bool CanShow(bool enabled, string? lastShownDay, string today, bool translating, bool gameInFront, int quns)
		=> Check(enabled, lastShownDay, today, translating, gameInFront, quns) == GuessGateResult.Show;

	/// <summary>Whether the image name matches any game's process names.</summary>
	public static bool IsGameImage(string? imageName, IEnumerable<IReadOnlyCollection<string>?>? processNames)
		=> !string.IsNullOrEmpty(imageName) && processNames != null && processNames.Any(names => names != null && GameProbe.Matches(imageName, names));

	/// <summary>Whether a known game is in front. A failure counts as a game.</summary>
	public static bool AnyGameInFront()
	{
		try
		{
			// A profile without process names is treated as an empty list and matches nothing.
			return IsGameImage(GameProbe.ForegroundImageName(), GameRegistry.Current.Profiles.Select(p => (IReadOnlyCollection<string>)(p.ProcessNames ?? Array.Empty<string>())));
		}
		catch
		{
			// Any failure while probing the foreground counts as a game, so a notice is held back
			// rather than shown over one.
			return true;
		}
	}

	/// <summary>What Windows says about showing notifications now, or <see cref="QunsUnknown"/> on failure.</summary>
	public static int QueryNotificationState()
	{
		try
		{
			// A non-zero return means the query failed, and its state is then ignored.
			return SHQueryUserNotificationState(out var state) == 0 ? state : QunsUnknown;
		}
		catch
		{
			return QunsUnknown;
		}
	}
}
