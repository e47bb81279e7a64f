/*
 * Builds the main window: a left column with the game list and its buttons, and tabs for the
 * selected game's profile, live stats, the Preset Assistant and a CPU benchmark. All profiles live
 * in one ProfileStore, loaded in the constructor. Every control built by Pick, Check or the
 * background-process box writes its value straight into the profile object and calls Save.
 * Selecting a game rebuilds the profile tab through ShowProfile. Start and Stop, from the buttons
 * or the public Agent methods, both go through StartLive and StopLive, which own the single _live
 * session.
 */
using LanbeTia.Agent.App;
using LanbeTia.Agent.UI;
using LanbeTia.PresetAi;

namespace LanbeTia;

/// <summary>
/// The window: the games on the left with Start/Stop and the AI assistant; on the right the
/// selected game's profile, the live stats, the Preset Assistant and the CPU benchmark. Every
/// change is saved to the settings file at once.
/// </summary>
public partial class MainForm
{
    /// <summary>
    /// Indexed by CpuSettings.BoostMode: the combo box shows BoostModes[i] and stores i, so values
    /// set here are 0 to 2.
    /// </summary>
    static readonly string[] BoostModes = { "Unchanged", "Enabled", "Aggressive" };

    /// <summary>
    /// Field initializers run before the constructor body, so the path is set when
    /// ProfileStore.Load reads it.
    /// </summary>
    readonly string _storeFile = ProfileStore.DefaultFile;
    readonly ProfileStore _store;
    readonly ListBox _games = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = Theme.Bg };
    /// <summary>
    /// Starts empty and is filled by ShowProfile; Tab is static so it can be called from a field
    /// initializer.
    /// </summary>
    readonly TabPage _profileTab = Tab("Profile");
    readonly Label _status, _statGame, _scaling;
    /// <summary>
    /// Null when no session exists: StartLive sets it, and both StopLive and a failed start clear
    /// it.
    /// </summary>
    LiveSession? _live;
    string? _gpuName;

    /// <summary>True while the live session scales a game.</summary>
    public bool AgentIsRunning => _live?.Running == true;

    /// <summary>
    /// The probe runs on the first read only, and its result is cached in _gpuName for every later
    /// read.
    /// </summary>
    public string AgentGpuName => _gpuName ??= DxgiVramProbe.Best().Description;

    public MainForm()
    {
        _store = ProfileStore.Load(_storeFile);
        Text = $"SolreLix {Version}";
        ClientSize = new Size(920, 660); BackColor = Theme.Bg; Font = Theme.Body(9.5f, FontStyle.Regular);
        StartPosition = FormStartPosition.CenterScreen;

        var live = new PageView("live", "Live", "Start scales the selected game with its profile.");
        var stats = new StatGrid();
        live.Group("Session").Controls.Add(stats);
        _status = stats.Add("Status"); _status.Text = "Stopped";
        _statGame = stats.Add("Game");
        stats.Add("GPU").Text = AgentGpuName;
        _scaling = stats.Add("Scaling");
        // Polls once a second rather than waiting for an event, and shows a dash whenever there is
        // no session.
        var refresh = new System.Windows.Forms.Timer { Interval = 1000, Enabled = true };
        refresh.Tick += (_, _) => _scaling.Text = _live?.Stats ?? "–";

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(_profileTab);
        tabs.TabPages.Add(Tab("Live", live));
        tabs.TabPages.Add(Tab("Preset Assistant", AssistantPage()));
        tabs.TabPages.Add(Tab("CPU benchmark", BenchPage()));

        // Docked controls lay out from the last added: the list fills what the buttons leave.
        var left = new Panel { Dock = DockStyle.Left, Width = 220, Padding = new Padding(12), BackColor = Theme.Bg };
        left.Controls.Add(_games);
        left.Controls.Add(new GroupLabel("Games") { Dock = DockStyle.Top });
        left.Controls.Add(Push("Add game…", AddGame, DockStyle.Bottom));
        // With nothing selected an empty name goes to StartLive, and whatever message comes back
        // is shown in the Status row.
        left.Controls.Add(Push("Start", () => Report(StartLive(Selected ?? "")), DockStyle.Bottom));
        left.Controls.Add(Push("Stop", () => Report(StopLive()), DockStyle.Bottom));
        left.Controls.Add(Push("AI assistant…", () => AgentBootstrap.Open(this), DockStyle.Bottom));
        // The left panel is added last, so it docks first and takes its 220 px; the tabs fill the
        // rest.
        Controls.Add(tabs);
        Controls.Add(left);

        // Every selection change rebuilds the whole profile page for the newly selected game.
        _games.SelectedIndexChanged += (_, _) => ShowProfile();
        FormClosed += (_, _) => AgentBootstrap.Shutdown();
        // Selects the first game, if any, which builds its page through the selection event.
        ShowGames(null);
    }

    string? Selected => _games.SelectedItem as string;

    // The one place the live session wires in: the Start/Stop buttons and the
    // assistant's start_solrelix/stop_solrelix tools all come here. The game's profile is
    // _store.Profiles[GameProfiles.NormalizeKey(exe)], the output mode _store.OutputMode.
    (bool ok, string message) StartLive(string exe)
    {
        // A second Start is refused rather than replacing the session that is scaling.
        if (AgentIsRunning) return (false, "Already scaling: stop first.");
        // Any session still held here is not running; StopLive saves its learned HUD mask and
        // drops it before the new one starts.
        StopLive();
        _live = new LiveSession();
        // A game without a stored profile runs with a fresh default GameProfile, and that default
        // is not added to the store.
        var r = _live.Start(exe, _store.Profiles.GetValueOrDefault(GameProfiles.NormalizeKey(exe)) ?? new(), _store.OutputMode);
        // On failure the session is dropped, so AgentIsRunning and StopLive see nothing to stop.
        if (r.ok) _statGame.Text = exe; else _live = null;
        return r;
    }

    (bool ok, string message) StopLive()
    {
        if (_live is null) return (false, "Not running.");
        _live.Stop();
        // The HUD mask frame generation learned seeds the game's next Start.
        if (_live.LearnedHudMask is { } mask && _store.Profiles.TryGetValue(GameProfiles.NormalizeKey(_live.Exe), out var p))
        {
            p.FgV2HudMask = mask;
            Save();
        }
        _live = null;
        return (true, "Stopped");
    }

    public (bool ok, string message) AgentStart(string exe) => StartLive(exe);
    public (bool ok, string message) AgentStop() => StopLive();

    /// <summary>
    /// Only the message is shown; the ok flag does not change the display.
    /// </summary>
    void Report((bool ok, string message) r) => _status.Text = r.message;

    /// <summary>
    /// Each profile goes through GameProfiles.Clone into a new dictionary, so later adds or
    /// removals in the store leave this baseline's dictionary unchanged.
    /// </summary>
    public AssistantBaseline CaptureAssistantBaseline() =>
        new(Selected, _store.Profiles.ToDictionary(kv => kv.Key, kv => GameProfiles.Clone(kv.Value)));

    /// <summary>Stores the profile for the game and shows it.</summary>
    public void ApplyAssistantProfile(string exe, GameProfile p)
    {
        _store.Set(exe, p);
        Save();
        ShowGames(GameProfiles.NormalizeKey(exe));
    }

    void Save() => _store.Save(_storeFile);

    void ShowGames(string? select)
    {
        _games.Items.Clear();
        _games.Items.AddRange(_store.Profiles.Keys.Order().ToArray<object>());
        // Choosing an item fires SelectedIndexChanged, which rebuilds the page; an empty list
        // raises no event, so the last branch builds the empty page directly.
        if (select is not null) _games.SelectedItem = select;
        else if (_games.Items.Count > 0) _games.SelectedIndex = 0;
        else ShowProfile();
    }

    void AddGame()
    {
        using var pick = new OpenFileDialog { Title = "Pick the game's executable", Filter = "Programs (*.exe)|*.exe" };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        string key = GameProfiles.NormalizeKey(pick.FileName);
        // A game already in the list keeps its profile and is only selected; the store is saved
        // only when an entry is added.
        if (!_store.Profiles.ContainsKey(key)) { _store.Set(key, new GameProfile()); Save(); }
        ShowGames(key);
    }

    /// <summary>Builds the selected game's page anew; each control writes its setting back and saves.</summary>
    void ShowProfile()
    {
        // The controls are copied to an array first, because disposing one removes it from the
        // collection being enumerated.
        foreach (Control old in _profileTab.Controls.Cast<Control>().ToArray()) old.Dispose();
        _statGame.Text = Selected ?? "–";
        if (Selected is not { } key)
        {
            _profileTab.Controls.Add(Fit(new PageView("none", "No game yet", "Add a game's executable, or let the Preset Assistant make a profile.")));
            return;
        }
        // The key comes from the list, which ShowGames filled from Profiles.Keys, so the lookup
        // finds it.
        var p = _store.Profiles[key];
        string note = PresetAssistantMapper.AntiCheatNote(key);
        // An empty anti-cheat note becomes a null subtitle, so no blank line is shown.
        var page = new PageView(key, key, note.Length > 0 ? note : null);

        var output = page.Group("Output");
        output.Controls.Add(Pick("Preset", new[] { 0, 1, 2 }, GameProfiles.PresetName, p.Preset, v => p.Preset = v));
        output.Controls.Add(Pick("Upscaler", Backends.MenuOrder, BackendNames.Long, (Backend)p.Backend, v => p.Backend = (int)v,
            "FSR 2/3/4 and XeSS need the vendors' runtimes; FSR 4 needs an AMD Radeon RX 9000 card."));
        output.Controls.Add(Pick("Output resolution", new[] { OutputRes.Auto, OutputRes.P1080, OutputRes.P1440, OutputRes.P2160, OutputRes.Source },
            OutputResNames.Long, (OutputRes)p.Res, v => p.Res = (int)v));
        // The output mode is stored on the store, not on p, so changing it on any game's page
        // changes it for every game.
        output.Controls.Add(Pick("Output mode (all games)", Enum.GetValues<OutputMode>(), OutputModeNames.Long, _store.OutputMode, v => _store.OutputMode = v));

        var fg = page.Group("Frame generation");
        fg.Controls.Add(Check("Frame generation", p.FrameGen, v => p.FrameGen = v));
        // The label is FrameGenLabels at the enum's integer value, so every value in MenuOrder
        // needs an entry at that index.
        fg.Controls.Add(Pick("Generator", FgSelectUi.MenuOrder, f => PresetAssistantTexts.FrameGenLabels[(int)f], (FgSelect)p.FgSelect, v => p.FgSelect = (int)v));
        fg.Controls.Add(Pick("Multiplier", FgMul.Allowed, m => $"×{m}", p.FgMultiplier, v => p.FgMultiplier = v,
            "FSR 3 makes one frame per pair, so it always runs at ×2."));

        var light = page.Group("Lighting (experimental)");
        light.Controls.Add(Check("SSGI", p.Ssgi, v => p.Ssgi = v));
        // The preset is stored as an index into Ssgi.PresetNames, 0 to Length − 1.
        light.Controls.Add(Pick("SSGI preset", Enumerable.Range(0, Ssgi.PresetNames.Length), i => Ssgi.PresetNames[i], p.SsgiPreset, v => p.SsgiPreset = v));
        light.Controls.Add(Check("SSGI temporal", p.SsgiTemporal, v => p.SsgiTemporal = v));
        light.Controls.Add(Check("Ray-traced lighting (SSRT)", p.Ssrt, v => p.Ssrt = v));
        light.Controls.Add(Pick("SSRT preset", Enumerable.Range(0, Ssrt.PresetNames.Length), i => Ssrt.PresetNames[i], p.SsrtPreset, v => p.SsrtPreset = v));
        light.Controls.Add(Check("SSRT temporal", p.SsrtTemporal, v => p.SsrtTemporal = v));

        var c = p.Cpu;
        var (_, cpu) = page.Disclosure("CPU boost", CpuBoost.AnyEnabled(c));
        // Each tuple holds a label, the current value and a setter that closes over c, so a Check
        // writes to this game's CPU settings.
        foreach (var (text, on, set) in new (string, bool, Action<bool>)[]
        {
            ("High-performance power plan", c.PowerPlan, v => c.PowerPlan = v),
            ("Minimum processor state 100%", c.MinProcessorState100, v => c.MinProcessorState100 = v),
            ("Disable core parking", c.DisableCoreParking, v => c.DisableCoreParking = v),
            ("Game at high priority", c.HighPriority, v => c.HighPriority = v),
            ("Prefer the fast cores", c.PreferFastCores, v => c.PreferFastCores = v),
            ("Avoid SMT siblings", c.AvoidSmtSiblings, v => c.AvoidSmtSiblings = v),
            ("1 ms timer resolution", c.TimerResolution1ms, v => c.TimerResolution1ms = v),
            ("All physical cores", c.AllPhysicalCores, v => c.AllPhysicalCores = v),
            ("Lower SolreLix's own priority", c.LowerSolreLixPriority, v => c.LowerSolreLixPriority = v),
            ("Disable power throttling", c.DisablePowerThrottling, v => c.DisablePowerThrottling = v),
        })
            cpu.Controls.Add(Check(text, on, set));
        cpu.Controls.Add(Pick("Processor boost mode", Enumerable.Range(0, BoostModes.Length), i => BoostModes[i], c.BoostMode, v => c.BoostMode = v));
        var background = new TextBox { Text = string.Join(", ", c.BackgroundProcesses) };
        background.TextChanged += (_, _) =>
        {
            // Each keystroke rewrites the list and saves it. For example, " chrome , discord,,"
            // becomes ["chrome", "discord"], because empty entries are dropped and entries are
            // trimmed.
            c.BackgroundProcesses = background.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            Save();
        };
        cpu.Controls.Add(new SettingRow(background, "Background processes", "Process names, comma-separated, pushed back while the game runs.", null));

        _profileTab.Controls.Add(Fit(page));
    }

    PageView AssistantPage()
    {
        var page = new PageView("assistant", "Preset Assistant", "Say which game, your GPU and what you want; it proposes a profile.");
        var group = page.Group("Request");
        var request = new TextBox { Multiline = true, Height = 64 };
        var preview = new Label { AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = Theme.Text, Margin = new Padding(0, 12, 0, 12) };
        // Shared by both lambdas. Apply is enabled only after a non-null suggestion, which is why
        // the null-forgiving access holds.
        PresetSuggestion? suggestion = null;
        var apply = Push("Apply", () => ApplyAssistantProfile(suggestion!.Exe, suggestion.Profile));
        apply.Enabled = false;
        group.Controls.Add(new SettingRow(request, null, "e.g. \"Cyberpunk on a 3060 at 1440p, I want 120 fps\"", null));
        group.Controls.Add(Push("Suggest", () =>
        {
            suggestion = PresetAssistant.Suggest(request.Text);
            apply.Enabled = suggestion is not null;
            preview.Text = suggestion is null ? PresetAssistantTexts.OffTopic
                : $"{suggestion.Exe}\r\n\r\n{PresetAssistant.FormatPreview(suggestion.Profile)}\r\n\r\n{suggestion.Explanation}";
        }));
        group.Controls.Add(preview);
        group.Controls.Add(apply);
        return page;
    }

    PageView BenchPage()
    {
        var page = new PageView("bench", "CPU benchmark", "The second run is compared with the first.");
        var group = page.Group("Scores");
        var result = new Label { AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 12, 0, 0) };
        // Lives as long as the page. Because of the ??= below it stays the first run's scores, so
        // every later run is compared with the first run, not with the one before it.
        CpuBench.Scores? before = null;
        // Declared before it is assigned so the click lambda can refer to its own button.
        Button run = null!;
        run = Push("Run benchmark", async () =>
        {
            // Disabling the button keeps a second measurement from starting while one is in
            // progress.
            run.Enabled = false; result.Text = "Measuring…";
            // Two seconds of single-core then multi-core work, off the UI thread.
            var now = await Task.Run(() => CpuBench.Measure(Environment.ProcessorCount, 2000));
            // The first run prints raw scores with no decimals; later runs print CpuBench.Compare
            // against the first.
            result.Text = before is { } b
                ? $"Single-core: {CpuBench.Compare(b.Single, now.Single)}\r\nMulti-core: {CpuBench.Compare(b.Multi, now.Multi)}"
                : $"Single-core: {now.Single:0} · Multi-core: {now.Multi:0}";
            before ??= now;
            run.Enabled = true;
        });
        group.Controls.Add(run);
        group.Controls.Add(result);
        return page;
    }

    SettingRow Pick<T>(string label, IEnumerable<T> order, Func<T, string> name, T current, Action<T> set, string? more = null)
    {
        // The items are built once into an array, so combo index i always maps back to items[i].
        var items = order.ToArray();
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items.Select(i => (object)name(i)).ToArray());
        // A value outside the list shows the first entry and stays as saved until changed.
        box.SelectedIndex = Math.Max(0, Array.IndexOf(items, current));
        // The handler is attached after the initial selection is set, so building the page does
        // not trigger a save.
        box.SelectedIndexChanged += (_, _) => { set(items[box.SelectedIndex]); Save(); };
        return new SettingRow(box, label, null, more);
    }

    SettingRow Check(string text, bool on, Action<bool> set)
    {
        var box = new CheckBox { Text = text, Checked = on, AutoSize = true, ForeColor = Theme.Text };
        // As in Pick, the initial Checked value is set before the handler exists, so only user
        // changes save.
        box.CheckedChanged += (_, _) => { set(box.Checked); Save(); };
        return new SettingRow(box, null, null, null);
    }

    static Button Push(string text, Action click, DockStyle dock = DockStyle.None)
    {
        var b = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 4), UseVisualStyleBackColor = true };
        // Anchor and Dock reset each other: docked in the side column, anchored in a page.
        if (dock == DockStyle.None) b.Anchor = AnchorStyles.Left; else b.Dock = dock;
        // The click action is wrapped in a lambda, so a caller's async lambda runs without being
        // awaited by the button.
        b.Click += (_, _) => click();
        return b;
    }

    static TabPage Tab(string text, PageView? page = null)
    {
        // AutoScroll lets a profile page taller than the tab be scrolled instead of clipped.
        var tab = new TabPage(text) { AutoScroll = true, BackColor = Theme.Bg };
        if (page is not null) tab.Controls.Add(Fit(page));
        return tab;
    }

    /// <summary>Labels a page tags "fill" (its subtitle) wrap at the page's width rather than at 200 px.</summary>
    static PageView Fit(PageView page)
    {
        page.SizeChanged += (_, _) =>
        {
            foreach (Control c in page.Controls)
                if (c.Tag is "fill") c.MaximumSize = new Size(Math.Max(200, page.ClientSize.Width - page.Padding.Horizontal), 0);
        };
        return page;
    }
}
