/*
 * Init-only data pairing an executable with a suggested GameProfile, its explanation, source,
 * string slots and optional raw model text.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace LanbeTia;

public sealed class PresetSuggestion
{
	public required string Exe { get; init; }
	public required GameProfile Profile { get; init; }
	public required string Explanation { get; init; }
	public required string Source { get; init; }
	public required IReadOnlyDictionary<string, string> Slots { get; init; }
	/// <summary>
	/// The only member not required at construction, so it may be null.
	/// </summary>
	public string? ModelRaw { get; init; }
}
