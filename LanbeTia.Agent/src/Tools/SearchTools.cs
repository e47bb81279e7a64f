using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanbeTia.Agent.Tools;

/// <summary>Read-only: searches the web through the configured provider and lists the hits.</summary>
public sealed class WebSearchTool(ISearchProvider provider) : IAgentTool
{
    public string Name => "web_search";
    public string Description => "Search the web for current facts. Returns titles, links and snippets; use fetch_page to read one.";
    public JsonObject Parameters { get; } = Args.Schema(
        ("query", "string", "what to search for", true),
        ("count", "integer", "number of results, 1-10 (default 5)", false));

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        Args.Str(a, "query");
        return Task.FromResult<ConfirmRequest?>(null);  // only reads, so no prompt
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var query = Args.Str(a, "query");
        var hits = await provider.SearchAsync(query, Math.Clamp(Args.Int(a, "count") ?? 5, 1, 10), ct);
        if (hits.Count == 0) return ToolResult.Success($"No results for \"{query}\".");
        var sb = new StringBuilder($"Results from {provider.Name} for \"{query}\":");
        for (var i = 0; i < hits.Count; i++)
            sb.Append($"\n{i + 1}. {hits[i].Title}\n   {hits[i].Url}\n   {hits[i].Snippet}");
        return ToolResult.Success(sb.ToString());
    }
}

/// <summary>Read-only: downloads one web page and hands its readable text to the model.</summary>
public sealed class FetchPageTool(HttpClient http) : IAgentTool
{
    public string Name => "fetch_page";
    public string Description => "Read one web page (http or https URL) as plain text, e.g. a result from web_search.";
    public JsonObject Parameters { get; } = Args.Schema(("url", "string", "full http(s) URL of the page", true));

    private static Uri Target(JsonElement a)
    {
        // Only web addresses: a file: or other scheme would read from this PC instead of the web.
        if (!Uri.TryCreate(Args.Str(a, "url"), UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https"))
            throw new ArgumentException("url must be a full http or https address");
        return u;
    }

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        Target(a);
        return Task.FromResult<ConfirmRequest?>(null);
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var url = Target(a);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) SolreLix-Assistant");
        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return ToolResult.Fail($"{url} answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Plain text and JSON go through as they are; anything else is treated as markup.
        var media = resp.Content.Headers.ContentType?.MediaType ?? "text/html";
        var text = media.StartsWith("text/plain") || media.EndsWith("json") ? body.Trim() : Html.ToText(body);
        return ToolResult.Success(text.Length == 0 ? $"{url} has no readable text." : $"{url}\n{text}");
    }
}

/// <summary>Markup to one line of readable text, for search snippets and fetched pages.</summary>
public static partial class Html
{
    [GeneratedRegex(@"<(script|style|noscript)\b.*?</\1\s*>|<!--.*?-->", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Hidden();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    // Tags become spaces (so "a<br>b" stays two words) and entities are decoded last, so an
    // escaped "&lt;b&gt;" survives as text instead of being stripped as a tag.
    public static string ToText(string html) =>
        Space().Replace(WebUtility.HtmlDecode(Tag().Replace(Hidden().Replace(html, " "), " ")), " ").Trim();
}

/// <summary>A SearXNG instance's JSON API (the instance must have the json format enabled).</summary>
public sealed class SearxngProvider(HttpClient http, string url) : ISearchProvider
{
    public string Name => "searxng";

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int count, CancellationToken ct)
    {
        using var resp = await http.GetAsync($"{url.TrimEnd('/')}/search?q={Uri.EscapeDataString(query)}&format=json", ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return SearchJson.Hits(doc.RootElement, "results", "content", count);
    }
}

/// <summary>Brave's Web Search API; the key goes in the X-Subscription-Token header.</summary>
public sealed class BraveProvider(HttpClient http, string apiKey) : ISearchProvider
{
    public string Name => "brave";

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int count, CancellationToken ct)
    {
        // Brave serves at most 20 results a request.
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"https://api.search.brave.com/res/v1/web/search?q={Uri.EscapeDataString(query)}&count={Math.Clamp(count, 1, 20)}");
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Add("X-Subscription-Token", apiKey);
        using var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Web hits sit under "web"; a query with none leaves that object out.
        return doc.RootElement.TryGetProperty("web", out var web)
            ? SearchJson.Hits(web, "results", "description", count) : [];
    }
}

/// <summary>Tavily's search API: a JSON POST carrying the key.</summary>
public sealed class TavilyProvider(HttpClient http, string apiKey) : ISearchProvider
{
    public string Name => "tavily";

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int count, CancellationToken ct)
    {
        using var resp = await http.PostAsJsonAsync("https://api.tavily.com/search",
            new JsonObject { ["api_key"] = apiKey, ["query"] = query, ["max_results"] = count }, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return SearchJson.Hits(doc.RootElement, "results", "content", count);
    }
}

internal static class SearchJson
{
    /// <summary>Maps {title,url,snippetKey} entries to hits; snippets may carry markup (Brave bolds matches).</summary>
    public static IReadOnlyList<SearchHit> Hits(JsonElement parent, string arrayKey, string snippetKey, int count)
    {
        if (!parent.TryGetProperty(arrayKey, out var arr) || arr.ValueKind != JsonValueKind.Array) return [];
        return arr.EnumerateArray()
            .Select(r => new SearchHit(Html.ToText(Str(r, "title")), Str(r, "url"), Html.ToText(Str(r, snippetKey))))
            .Where(h => h.Url.Length > 0)
            .Take(count).ToList();
    }

    private static string Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
