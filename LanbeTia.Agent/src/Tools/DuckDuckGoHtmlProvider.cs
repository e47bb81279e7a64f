/*
 * Runs a web search by posting the query to DuckDuckGo's HTML endpoint and pulling result links
 * and snippets out of the markup with regular expressions. SearchAsync makes the request, and
 * Parse turns the page into SearchHit records and unwraps redirect links.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanbeTia.Agent.Tools;

public sealed record SearchHit(string Title, string Url, string Snippet);

/// <summary>DuckDuckGo's HTML endpoint. Needs no key; markup may change, so treat results as best effort.</summary>
public sealed partial class DuckDuckGoHtmlProvider(HttpClient http) : ISearchProvider
{
    public string Name => "duckduckgo";

    /// <summary>
    /// Singleline lets the lazy title group span line breaks; the group ends at the first
    /// &lt;/a&gt;.
    /// </summary>
    [GeneratedRegex("<a[^>]+class=\"result__a\"[^>]+href=\"(?<u>[^\"]+)\"[^>]*>(?<t>.*?)</a>", RegexOptions.Singleline)]
    private static partial Regex Result();

    [GeneratedRegex("class=\"result__snippet\"[^>]*>(?<s>.*?)</(?:a|td|div)>", RegexOptions.Singleline)]
    private static partial Regex Snippet();

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int count, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://html.duckduckgo.com/html/")
        {
            Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("q", query) }),
        };
        req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) SolreLix-Assistant");
        using var resp = await http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException instead of parsing an error page.
        resp.EnsureSuccessStatusCode();
        return Parse(await resp.Content.ReadAsStringAsync(ct), count);
    }

    internal static IReadOnlyList<SearchHit> Parse(string html, int count)
    {
        var hits = new List<SearchHit>();
        var matches = Result().Matches(html);
        for (var i = 0; i < matches.Count; i++)
        {
            var m = matches[i];
            // The snippet search covers only the text up to the next link, so a result without a
            // snippet gets an empty one rather than the next result's.
            var end = i + 1 < matches.Count ? matches[i + 1].Index : html.Length;
            var sn = Snippet().Match(html, m.Index + m.Length, end - m.Index - m.Length);
            var url = WebUtility.HtmlDecode(m.Groups["u"].Value);
            var ud = url.IndexOf("uddg=", StringComparison.Ordinal);
            if (ud >= 0)
            {
                var rest = url[(ud + 5)..];
                var stop = rest.IndexOf('&');
                url = Uri.UnescapeDataString(stop >= 0 ? rest[..stop] : rest);
            }
            if (url.StartsWith("//")) url = "https:" + url;
            hits.Add(new SearchHit(Html.ToText(m.Groups["t"].Value), url, sn.Success ? Html.ToText(sn.Groups["s"].Value) : ""));
            // This is checked after adding, so a count of zero or less still returns the first
            // hit.
            if (hits.Count >= count) break;
        }
        return hits;
    }
}
