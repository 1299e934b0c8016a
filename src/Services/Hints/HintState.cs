using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using static GI_Subtitles.Common.Logger;
namespace GI_Subtitles.Services.Hints;
/// <summary>
/// What the hints remember: the first run, the welcome days, the keys used, and every tip with how often and when
/// it last opened.
/// </summary>
public sealed class HintState
{
	/// <summary>How many days a brand-new install reads the welcome eye-catcher on.</summary>
	public const int NewInstallWelcomeDays = 3;
	/// <summary>How many days an existing install reads the welcome eye-catcher on.</summary>
	public const int ExistingInstallWelcomeDays = 1;

	private readonly SortedSet<int> _keysUsed;
	private const int MaxKeys = 32;
	private const int MaxTips = 16;
	private const int MaxTipIdLength = 40;
	private const int MaxCount = 1000;
	private const string DayFormat = "yyyy-MM-dd";

	/// <summary>The day of the first run.</summary>
	public string Since { get; }
	/// <summary>How many days the welcome eye-catcher opens on.</summary>
	public int WelcomeLimit { get; }
	/// <summary>The distinct days the welcome eye-catcher has opened on, oldest first.</summary>
	public IReadOnlyList<string> WelcomeDays { get; }
	/// <summary>The keys used so far, capped.</summary>
	public IReadOnlyCollection<int> KeysUsed => _keysUsed;
	/// <summary>Each tip that has opened, and how often and when it last did.</summary>
	public IReadOnlyDictionary<string, HintTipRecord> Tips { get; }

	private HintState(string since, int welcomeLimit, IReadOnlyList<string> welcomeDays, SortedSet<int> keysUsed, IReadOnlyDictionary<string, HintTipRecord> tips)
	{
		Since = since;
		WelcomeLimit = welcomeLimit;
		WelcomeDays = welcomeDays;
		_keysUsed = keysUsed;
		Tips = tips;
	}

	/// <summary>The state for a machine that has none.</summary>
	public static HintState Create(string day, bool newInstall, IEnumerable<int>? keysAlreadyUsed = null)
		=> new(day, newInstall ? NewInstallWelcomeDays : ExistingInstallWelcomeDays, Array.Empty<string>(), new SortedSet<int>(keysAlreadyUsed ?? Enumerable.Empty<int>()), new Dictionary<string, HintTipRecord>());

	/// <summary>Whether that key has been used, ever.</summary>
	public bool KeyUsed(int keyId) => _keysUsed.Contains(keyId);
	/// <summary>The tip's record, or an empty one for a tip that has never opened.</summary>
	public HintTipRecord Tip(string? id) => id is not null && Tips.TryGetValue(id, out var record) ? record : default;
	/// <summary>Whether the welcome eye-catcher opened on that day.</summary>
	public bool WelcomeShownOn(string day) { foreach (var d in WelcomeDays) if (string.Equals(d, day, StringComparison.Ordinal)) return true; return false; }

	/// <summary>
	/// The state with that day recorded for the welcome eye-catcher, once. A day already in the list returns the
	/// same instance.
	/// </summary>
	public HintState WithWelcomeOn(string day)
	{
		// Returning the same instance lets callers compare references to see whether anything
		// changed.
		if (WelcomeShownOn(day)) return this;
		var days = new List<string>(WelcomeDays) { day };
		return new HintState(Since, WelcomeLimit, days, _keysUsed, Tips);
	}

	/// <summary>
	/// The state with that key recorded as used. A key already there, a key that is not positive, and a full set
	/// return the same instance.
	/// </summary>
	public HintState WithKeyUsed(int keyId)
	{
		// Zero and negative ids are never recorded, so they can never count as used.
		if (keyId <= 0 || _keysUsed.Contains(keyId)) return this;
		// A full set silently ignores new keys; KeyUsed then stays false for them.
		if (_keysUsed.Count >= MaxKeys) return this;
		return new HintState(Since, WelcomeLimit, WelcomeDays, new SortedSet<int>(_keysUsed) { keyId }, Tips);
	}

	/// <summary>The state with that tip recorded as seen at that moment.</summary>
	public HintState WithTipShown(string id, DateTimeOffset at)
	{
		if (string.IsNullOrEmpty(id)) return this;
		var tips = new Dictionary<string, HintTipRecord>(Tips)
		{
			[id] = new(Tip(id).Count + 1, at),
		};
		return new HintState(Since, WelcomeLimit, WelcomeDays, _keysUsed, tips);
	}

	/// <summary>The state as a JSON object.</summary>
	public JsonObject ToJson()
	{
		var tips = new JsonObject();
		// Ordinal ordering makes the written file stable between saves.
		foreach (var (id, record) in Tips.OrderBy(t => t.Key, StringComparer.Ordinal))
		{
			var item = new JsonObject { ["count"] = record.Count };
			// Round-trip format keeps the offset so FromJson reads back the same moment.
			if (record.Last is { } at) item["last"] = at.ToString("o", CultureInfo.InvariantCulture);
			tips[id] = item;
		}
		return new JsonObject
		{
			["since"] = Since,
			["welcomeLimit"] = WelcomeLimit,
			["welcomeDays"] = new JsonArray(WelcomeDays.Select(d => (JsonNode)d).ToArray()),
			["keysUsed"] = new JsonArray(_keysUsed.Select(k => (JsonNode)k).ToArray()),
			["tips"] = tips,
		};
	}

	/// <summary>
	/// The state from what has been read, field by field and each one checked on its own. Null when the document is
	/// not an object, the first run is not a day, or the document cannot be read.
	/// </summary>
	public static HintState? FromJson(JsonNode node)
	{
		if (node is not JsonObject) return null;
		try
		{
			// Converting to a JsonElement lets each field be checked by kind before it is read.
			var root = JsonSerializer.SerializeToElement(node);
			// Without a valid first-run day the whole state is discarded, not just that field.
			if (!root.TryGetProperty("since", out var since) || !IsDay(since)) return null;
			// A missing or unreadable limit falls back to one day; a stored 7 is cut to 3, a
			// stored -2 to 0.
			var welcomeLimit = root.TryGetProperty("welcomeLimit", out var wl) && wl.ValueKind == JsonValueKind.Number && wl.TryGetInt32(out var wln) ? Math.Clamp(wln, 0, NewInstallWelcomeDays) : ExistingInstallWelcomeDays;
			var welcomeDays = new List<string>();
			if (root.TryGetProperty("welcomeDays", out var days) && days.ValueKind == JsonValueKind.Array)
				foreach (var day in days.EnumerateArray())
					if (welcomeDays.Count < NewInstallWelcomeDays && IsDay(day) && !welcomeDays.Contains(day.GetString()!)) welcomeDays.Add(day.GetString()!);
			var keysUsed = new SortedSet<int>();
			if (root.TryGetProperty("keysUsed", out var keys) && keys.ValueKind == JsonValueKind.Array)
				foreach (var key in keys.EnumerateArray())
					if (keysUsed.Count < MaxKeys && key.ValueKind == JsonValueKind.Number && key.TryGetInt32(out var keyId) && keyId > 0) keysUsed.Add(keyId);
			var tips = new Dictionary<string, HintTipRecord>();
			if (root.TryGetProperty("tips", out var tipsNode) && tipsNode.ValueKind == JsonValueKind.Object)
				foreach (var tip in tipsNode.EnumerateObject())
				{
					// Once sixteen tips are read the rest are ignored, whatever their order in the
					// file.
					if (tips.Count >= MaxTips) break;
					// Ids that are empty or longer than forty characters are skipped rather than
					// failing the whole state.
					if (tip.Name is not { Length: > 0 and <= MaxTipIdLength } || tip.Value.ValueKind != JsonValueKind.Object) continue;
					if (!tip.Value.TryGetProperty("count", out var count) || count.ValueKind != JsonValueKind.Number || !count.TryGetInt32(out var seen)) continue;
					var last = tip.Value.TryGetProperty("last", out var stamp) && stamp.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(stamp.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : (DateTimeOffset?)null;
					// Counts are clamped to 0..1000, so a stored 5000 reads back as 1000; an
					// unparsable "last" leaves the record without a time.
					tips[tip.Name] = new HintTipRecord(Math.Clamp(seen, 0, MaxCount), last);
				}
			return new HintState(since.GetString()!, welcomeLimit, welcomeDays, keysUsed, tips);
		}
		catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException) { Log.Warn($"Hint state: bad, using none. {ex.Message}"); return null; }
	}

	/// <summary>Whether the JSON value is a day this file would have written.</summary>
	private static bool IsDay(JsonElement value) => value.ValueKind == JsonValueKind.String && DateOnly.TryParseExact(value.GetString(), DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
