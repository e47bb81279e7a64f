using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using LanbeTia.Agent;

namespace LanbeTia.Agent;

/// <summary>Where everything lives. One folder, nothing in the user's profile but this.</summary>
public sealed record AgentPaths(string Root)
{
    public static AgentPaths Default()
    {
        // SOLRELIX_AGENT_DIR overrides this for dev installs, so a dev copy of the stack never
        // fights over port 8737 with a live release.
        string? fromEnv = Environment.GetEnvironmentVariable("SOLRELIX_AGENT_DIR");
        // A non-blank value is used as the root exactly as given; it is not checked or normalised.
        if (!string.IsNullOrWhiteSpace(fromEnv)) return new AgentPaths(fromEnv);

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new AgentPaths(Path.Combine(local, "SolreLix", "agent"));
    }

    public string ServerExe    => Path.Combine(Root, "llama", "llama-server.exe");
    public string ModelFile    => Path.Combine(Root, "models", "solrelix-assistant.gguf");
    public string AllowlistFile=> Path.Combine(Root, "launch-allowlist.json");
    public string SettingsFile => Path.Combine(Root, "agent-settings.json");
    /// <summary>
    /// Installed needs both the server binary and the model file. The allowlist and settings files
    /// are not required.
    /// </summary>
    public bool Installed      => File.Exists(ServerExe) && File.Exists(ModelFile);
}

/// <summary>
/// Starts and stops llama-server as a child process, picks a context size from VRAM, and
/// retries down a fallback ladder when a candidate fails to load.
///
/// Deliberately <b>not</b> a Windows job object with kill-on-close: we own the lifetime in
/// code — <see cref="Stop"/> kills the server's whole process tree.
/// </summary>
public sealed class LlamaServerHost : IDisposable
{
    private readonly AgentPaths _paths;
    private Process? _proc;

    // Fixed, nonzero port: 0 means "OS picks" and llama-server does NOT report the assigned
    // port, so we can't read it back the way we would otherwise.
    public const int PreferredPort = 8737;

    public ContextPlan? Plan { get; private set; }
    public Uri? BaseUri { get; private set; }
    public event Action<string>? Status;
    public string LastLog { get; private set; } = "";

    public LlamaServerHost(AgentPaths paths) => _paths = paths;

    /// <summary>Start with the best-fit plan, falling back down the ladder on failure.
    /// Defaults to the full 128k (model's max, not its native 32k).</summary>
    public async Task<ContextPlan> StartAsync(
        long vramBytes, int maxContext = 131_072, long reserveBytes = ContextSizer.DefaultReserveBytes, CancellationToken ct = default)
    {
        if (!_paths.Installed)
            throw new InvalidOperationException("The assistant isn't installed yet. Run Setup-SolreLixAgent.ps1.");

        // The first plan comes from the default ModelSpec and ignores any other spec, so the
        // ladder is built from the same defaults.
        var first = ContextSizer.Pick(vramBytes, reserveBytes: reserveBytes, maxContext: maxContext);
        foreach (var plan in ContextSizer.Ladder(first))
        {
            ct.ThrowIfCancellationRequested();
            Status?.Invoke($"Starting assistant: {plan.ContextTokens / 1024}k context, {plan.Reason}…");
            // Plan is set only after a successful start. A failed or cancelled attempt leaves the
            // previous value.
            if (await TryStartAsync(plan, ct)) { Plan = plan; return plan; }
        }
        throw new InvalidOperationException("The assistant couldn't start on this PC. Last log:\n" + LastLog);
    }

    private async Task<bool> TryStartAsync(ContextPlan plan, CancellationToken ct)
    {
        // Any earlier child is killed first, so at most one server runs per host instance.
        Stop();
        // The port is free when probed but is released before the server binds it, so another
        // process can take it in between.
        int port = FreePort();

        var psi = new ProcessStartInfo(_paths.ServerExe)
        {
            UseShellExecute = false,
            CreateNoWindow  = true,
            RedirectStandardError  = true,   // llama.cpp logs to stderr
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(_paths.ServerExe),
        };

        // RTSS (RivaTuner Statistics Server) loads its layer into llama-server and can crash
        // it while the model weights load. DISABLE_RTSS_LAYER keeps it out of this process
        // only — it doesn't touch the user's global layer registry, which gaming needs.
        ConfigureEnvironment(psi);

        // Argument *strings*, never strings we build and re-split: model paths contain spaces
        // ("AppData\Local\SolreLix").
        foreach (var a in new[] {
            "-m", _paths.ModelFile,
            "--host", "127.0.0.1", "--port", port.ToString(),
            "--jinja", "--parallel", "1", "--no-webui",
            "--alias", "ixrato",
            "--cors-origins", "https://assistant-web.example"})
            psi.ArgumentList.Add(a);
        // Plan arguments come after the fixed ones.
        foreach (var a in plan.ToArgs()) psi.ArgumentList.Add(a);

        var log = new StringBuilder();
        _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // The stderr log is capped: once it passes 20,000 characters the oldest 10,000 are
        // dropped. Stdout is appended without a cap.
        _proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) lock (log) { log.AppendLine(e.Data); if (log.Length > 20_000) log.Remove(0, 10_000); } };
        _proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) { log.AppendLine(e.Data); } };

        _proc.Start();
        _proc.BeginErrorReadLine();
        _proc.BeginOutputReadLine();

        BaseUri = new Uri($"http://127.0.0.1:{port}/");

        // Poll /health. Loading a 4B model is a few seconds; a big MoE off a spinning disk can
        // take a couple of minutes, so the ceiling is generous and the UI shows progress.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var deadline = DateTime.UtcNow.AddMinutes(4);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // A server that exits during loading is reported as a failure, and the caller moves to
            // the next ladder step.
            if (_proc.HasExited) { lock (log) LastLog = log.ToString(); return false; }
            try
            {
                using var res = await http.GetAsync(new Uri(BaseUri, "health"), ct);
                if (res.IsSuccessStatusCode) { lock (log) LastLog = log.ToString(); return true; }
            }
            catch (HttpRequestException) { /* still loading — refused/reset is the normal case here */ }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { /* health probe timed out, keep polling */ }
            // Cancellation during this delay throws instead of returning false, so the child keeps
            // running until Stop or Dispose.
            await Task.Delay(500, ct);
        }
        lock (log) LastLog = log.ToString();
        // A server still loading when the four minutes run out is killed, so the next ladder step
        // starts clean.
        Stop();
        return false;
    }

    /// <summary>
    /// Environment additions for the llama-server child — the one place this is testable.
    /// </summary>
    internal static void ConfigureEnvironment(ProcessStartInfo psi) =>
        psi.Environment["DISABLE_RTSS_LAYER"] = "1";

    private static int FreePort()
    {
        // Prefer PreferredPort so the server sits at a known address. Fall back to
        // OS-assigned only if something else already owns it.
        try
        {
            // Starting and stopping a listener tests whether the port is bindable. The listener is
            // closed so the server can take the port.
            var probe = new TcpListener(IPAddress.Loopback, PreferredPort);
            probe.Start();
            probe.Stop();
            return PreferredPort;
        }
        catch (SocketException) { }
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Stop()
    {
        // Killing the whole process tree also ends any helpers llama-server spawned. Exceptions
        // are swallowed because the process may exit between the check and the kill.
        try { if (_proc is { HasExited: false }) _proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
        _proc?.Dispose();
        _proc = null;
    }

    public void Dispose() => Stop();
}
