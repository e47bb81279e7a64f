using System.Text.Json;

namespace LanbeTia;

/// <summary>
/// The settings file: every game's profile keyed by <see cref="GameProfiles.NormalizeKey"/>, and
/// the output mode, which applies to all games. Plain JSON.
/// </summary>
public sealed class ProfileStore
{
    public Dictionary<string, GameProfile> Profiles { get; set; } = new();
    public OutputMode OutputMode { get; set; }

    /// <summary>Beside the assistant's folder (%LOCALAPPDATA%\SolreLix\agent).</summary>
    public static string DefaultFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolreLix", "profiles.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A missing file or a JSON null gives an empty store. Keys are normalized and profiles
    /// sanitized, so a hand-edited file meets the window's lookups. Malformed JSON throws.
    /// </summary>
    public static ProfileStore Load(string file)
    {
        var read = File.Exists(file) ? JsonSerializer.Deserialize<ProfileStore>(File.ReadAllText(file)) ?? new() : new();
        var store = new ProfileStore { OutputMode = read.OutputMode };
        foreach (var (exe, p) in read.Profiles) store.Set(exe, p);
        return store;
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Stores a sanitized copy under the game's key and returns it.</summary>
    public GameProfile Set(string exe, GameProfile p) => Profiles[GameProfiles.NormalizeKey(exe)] = GameProfiles.Sanitize(p);
}

/// <summary>What the assistant reads of the window: the game it is on and copies of the saved profiles.</summary>
public sealed record AssistantBaseline(string? ActiveExe, IReadOnlyDictionary<string, GameProfile> Profiles);
