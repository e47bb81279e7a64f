/*
 * Builds the assistant's tool registry and picks the web search backend. One MakePresetTool
 * instance is both registered and passed to ApplyPresetTool, so apply_preset sees the proposals
 * that make_preset made. Search uses the keyless DuckDuckGo provider when the name is null or
 * unknown, or when the chosen provider has no URL or key; for example, "Brave" with a blank key
 * gets DuckDuckGo.
 */
using System.Net.Http;

namespace LanbeTia.Agent.Tools;

/// <summary>The assistant's fixed tool set.</summary>
public static class DefaultTools
{
    public static ToolRegistry Build(
        IConfirmer confirmer, IUserPicker picker, ISolreLixHost host,
        IPresetEngine presets, ISearchProvider search, HttpClient http, LaunchAllowlist allowlist)
    {
        var maker = new MakePresetTool(presets);
        return new ToolRegistry(confirmer)
            .Add(new WebSearchTool(search))
            .Add(new FetchPageTool(http))
            .Add(new LaunchAppTool(allowlist, picker))
            .Add(maker)
            .Add(new ApplyPresetTool(maker, host))
            .Add(new SetSettingTool(host))
            .Add(new StartSolreLixTool(host))
            .Add(new StopSolreLixTool(host))
            .Add(new GetStateTool(host));
    }

    /// <summary>Web search provider chosen in config. Keyless by default.</summary>
    public static ISearchProvider Search(HttpClient http, string? provider, string? url, string? key) =>
        (provider ?? "duckduckgo").ToLowerInvariant() switch
        {
            "searxng" when !string.IsNullOrWhiteSpace(url) => new SearxngProvider(http, url),
            "brave" when !string.IsNullOrWhiteSpace(key) => new BraveProvider(http, key),
            "tavily" when !string.IsNullOrWhiteSpace(key) => new TavilyProvider(http, key),
            _ => new DuckDuckGoHtmlProvider(http),
        };
}
