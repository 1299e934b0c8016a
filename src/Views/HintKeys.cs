using System;

namespace GI_Subtitles.Views;

/// <summary>One row of a key hint list: the keys and what they do.</summary>
public sealed record HintKeyRow(string Keys, string Label);

/// <summary>A hint line split around its key slot: the text before the keys, the keys, and the text after.</summary>
public readonly record struct HintLine(string Before, string Keys, string After) {
	/// <summary>The key slot inside a hint line's template.</summary>
	private const string Slot = "{0}";

	/// <summary>Splits a template at its slot around the keys. Without a slot the template is the whole line;
	/// without keys the slot is dropped and the line trimmed.</summary>
	public static HintLine Of(string template, string keys) {
		// A null template is treated as empty, which comes out as an empty line.
		template ??= "";
		var at = template.IndexOf(Slot, StringComparison.Ordinal);
		if (at < 0) {
			// Keys is null here even when keys were given, so IsEmpty and Length see only the
			// template text.
			return new(template, null, "");
		}

		if (keys is null or "") {
			// Trim removes the space the slot left, e.g. "Press {0} to pause" gives "Press  to
			// pause" before trimming its ends.
			return new(template.Remove(at, Slot.Length).Trim(), null, "");
		}

		// Only the first slot is split; any later "{0}" stays in After as text.
		return new(template[..at], keys, template[(at + Slot.Length)..]);
	}

	/// <summary>
	/// Keys is checked for null, not empty, because Of only ever stores null or a non-empty string.
	/// </summary>
	public bool IsEmpty => string.IsNullOrEmpty(Before) && Keys is null && string.IsNullOrEmpty(After);

	/// <summary>Character length of the visible text, the keys included.</summary>
	public int Length => (Before?.Length ?? 0) + (Keys?.Length ?? 0) + (After?.Length ?? 0);
}
