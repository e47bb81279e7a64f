using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LanbeTia.Agent.Tools;

public sealed record AllowedApp(string Name, string Path);

/// <summary>The user's list of programs the assistant may start. Nothing else can run.</summary>
public sealed class LaunchAllowlist
{
    private readonly string _file;
    private readonly List<AllowedApp> _apps;

    public LaunchAllowlist(string file)
    {
        _file = file;
        // A missing file or one holding JSON null gives an empty list; malformed JSON throws from
        // the constructor.
        _apps = File.Exists(file)
            ? JsonSerializer.Deserialize<List<AllowedApp>>(File.ReadAllText(file)) ?? new() : new();
    }

    public IReadOnlyList<AllowedApp> Apps => _apps;

    /// <summary>Match by friendly name first, then by the exe's file name.</summary>
    public AllowedApp? Find(string name) =>
        _apps.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? _apps.FirstOrDefault(a => Path.GetFileNameWithoutExtension(a.Path).Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Add(AllowedApp app)
    {
        // Paths are unique, compared case-insensitively: re-adding a path replaces its entry, and
        // the whole list is rewritten to disk each time.
        _apps.RemoveAll(a => a.Path.Equals(app.Path, StringComparison.OrdinalIgnoreCase));
        _apps.Add(app);
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_apps, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// Open a program by name. Names map to a
/// user-approved list of exe paths. If the name isn't listed, the user is asked to pick the file,
/// and adding it to the list is part of the confirmed step. Only <c>.exe</c> files launch; no
/// arguments are ever forwarded.
/// </summary>
public sealed class LaunchAppTool(LaunchAllowlist list, IUserPicker picker, Func<string, Process?>? starter = null) : IAgentTool
{
    private static readonly string[] Blocked =
        ["cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
         "rundll32.exe", "regsvr32.exe", "reg.exe", "bash.exe", "wsl.exe", "msiexec.exe"];

    public string Name => "launch_app";
    public string Description =>
        "Open a program on this PC by name, e.g. a game or Steam. Only apps on the user's allowlist; if " +
        "missing, the user is asked to pick the .exe. Allowed now: " +
        (list.Apps.Count == 0 ? "(none yet)" : string.Join(", ", list.Apps.Select(a => a.Name)));
    public JsonObject Parameters { get; } = Args.Schema(("name", "string", "app name from the allowlist", true));

    private AllowedApp? _pending;

    public async Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        var name = Args.Str(a, "name", true);
        var app = list.Find(name);
        // An unlisted name goes to the user's file picker; cancelling ends the call with an error
        // before any confirmation.
        if (app == null)
        {
            var picked = await picker.PickExecutableAsync($"The assistant wants to open \"{name}\", which isn't on your allowed list. Pick its .exe to allow it, or cancel.", ct);
            if (picked == null) throw new ArgumentException($"'{name}' is not on the allowlist and the user didn't pick it");
            app = new AllowedApp(name, picked);
        }
        // Picked and listed paths both go through the same checks, so an entry edited into the
        // file is still validated before launch.
        Validate(app.Path);
        _pending = app;

        return new ConfirmRequest("Open a program?", new List<string>
        {
            $"Program: {app.Name}",
            $"File: {app.Path}",
            "Arguments: none",
            list.Find(app.Name) == null ? "This also adds it to your allowed apps list." : "It's on your allowed apps list.",
        }, "Open");
    }

    internal static void Validate(string path)
    {
        // A relative path or any extension other than .exe is refused, so documents and shortcuts
        // cannot be opened through file associations.
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("only full paths to .exe files can be launched");
        // Matched on the file name alone, so a blocked name is refused from any folder.
        if (Blocked.Contains(Path.GetFileName(path).ToLowerInvariant()))
            throw new ArgumentException("shells and script hosts can't be launched by the assistant");
        if (!File.Exists(path)) throw new ArgumentException($"file not found: {path}");
    }

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var app = _pending ?? throw new InvalidOperationException("not confirmed");
        _pending = null;

        // Keep it allowed for next time, so the user confirms once per program.
        if (list.Find(app.Name) == null) list.Add(app);

        // No arguments are passed and the shell is not used; the working directory is the exe's
        // own folder, which a program that loads files relative to itself relies on.
        using var proc = (starter ?? (p => Process.Start(new ProcessStartInfo(p) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(p)! })))(app.Path);
        // A null process still counts as started, with the pid left out.
        return Task.FromResult(ToolResult.Success(proc == null ? $"Started {app.Name}." : $"Started {app.Name} (pid {proc.Id})."));
    }
}
