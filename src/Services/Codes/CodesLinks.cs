using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Codes;

public static class CodesLinks
{
	private const string SiteBase = "https://subtitle-site.example";

	// Explicit here rather than `=> Kind == "hoyolab"` so new manifest data cannot
	// accidentally make the badge and displayed rewards claim first-party certainty.
	public static bool IsHoyolab(GameManifest? game)
	{
		var codes = game?.News?.Codes;
		return codes is { Kind: "hoyolab" } && IsRedeemTemplate(codes.RedeemUrl);
	}

	public static bool IsInGame(GameManifest? game)
	{
		var codes = game?.News?.Codes;
		return codes is { Kind: "ingame", RedeemHow.Path.Length: > 0 };
	}

	/// <summary>
	/// A hub slug alone is not enough; the game must also have a valid hoyolab template or a
	/// non-empty in-game path.
	/// </summary>
	public static bool HasCodesPage(GameManifest? game) =>
		!string.IsNullOrWhiteSpace(game?.Site?.Hub) && (IsHoyolab(game) || IsInGame(game));

	// Published localized labels include the site locale prefix. Every unknown
	// language intentionally gets English to match the site fallback policy.
	public static string? AllCodesUrl(GameManifest? game, string? uiLanguage)
	{
		if (!HasCodesPage(game)) return null;
		var prefix = Characters.CharacterPageLink.IsPolish(uiLanguage) ? "pl/kody" : "codes";
		// Hub has already been checked as non-blank by HasCodesPage and is trimmed so stray spaces
		// do not reach the path.
		return $"{SiteBase}/{prefix}/{game!.Site!.Hub!.Trim()}/";
	}

	public static string? RedeemUrl(GameManifest? game, string? code) =>
		IsHoyolab(game) && !string.IsNullOrEmpty(code)
			? game!.News!.Codes!.RedeemUrl!.Replace("{code}", Uri.EscapeDataString(code), StringComparison.Ordinal)
			: null;

	public static IReadOnlyList<string>? InGamePath(GameManifest? game) =>
		IsInGame(game) ? game!.News!.Codes!.RedeemHow!.Path : null;

	// Unlike InGamePath, this is also null for an in-game game whose manifest
	// leaves the unlock text blank.
	public static string? InGameUnlock(GameManifest? game) =>
		IsInGame(game) && !string.IsNullOrWhiteSpace(game!.News!.Codes!.RedeemHow!.Unlock)
			? game.News.Codes!.RedeemHow!.Unlock!.Trim()
			: null;

	// Only player-supplied {code} is replaced; game/platform placeholders are static
	// in the manifest. Reject non-https templates, templates without {code} and ones
	// holding whitespace up front rather than constructing malformed links at runtime.
	private static bool IsRedeemTemplate(string? url) =>
		url is not null
		&& url.StartsWith("https://", StringComparison.Ordinal)
		&& url.Contains("{code}", StringComparison.Ordinal)
		&& !url.AsSpan().ContainsAny(" \t\r\n");
}
