// STAND-IN for llama.cpp's llama-server, which (with a model) can't be had here. It runs no model.
// It speaks the part of the server's HTTP surface the assistant uses (GET /health and streaming
// POST /v1/chat/completions, as LlamaServerHost, LlamaChatClient and StreamAccumulator read them)
// and answers by a plain rule, so the assistant can be driven by hand from the chat window:
//  - the last message is the user's and names one of the request's tools: it calls that tool with
//    the JSON object found in the message, or {};
//  - the last message is a tool result: a short reply quoting the result;
//  - otherwise one line saying no model runs here, repeating what the user said.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string host = "127.0.0.1";
int port = 8080, callCount = 0;
// Only the address matters here; -m, -c, -ngl, the cache, rope and any other flags are ignored.
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--host") host = args[++i];
    else if (args[i] == "--port") port = int.Parse(args[++i]);
}

// A taken port throws here, so the process exits non-zero as the real server does, and
// LlamaServerHost moves on to its next plan.
var listener = new TcpListener(IPAddress.Parse(host), port);
listener.Start();
Console.Error.WriteLine($"llama-server stand-in: no model runs here; listening on http://{host}:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client));
}

async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    var s = client.GetStream();
    try
    {
        // Minimal HTTP/1.1: headers up to the blank line, then a Content-Length body; every answer
        // closes the connection, so SSE needs neither chunking nor a length.
        var head = new StringBuilder();
        var one = new byte[1];
        for (uint tail = 0; tail != 0x0D0A0D0A; tail = (tail << 8) | one[0])
        {
            if (await s.ReadAsync(one) == 0) return;
            head.Append((char)one[0]);
        }
        var lines = head.ToString().Split("\r\n");
        var start = lines[0].Split(' ');
        var length = lines.Select(l => l.Split(':', 2))
            .Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(h => int.Parse(h[1].Trim())).FirstOrDefault();
        var body = new byte[length];
        await s.ReadExactlyAsync(body);

        if (start is ["GET", "/health", ..])
            await WriteAsync(s, "200 OK", "application/json", "{\"status\":\"ok\"}");
        else if (start is ["POST", "/v1/chat/completions", ..])
            await CompleteAsync(s, body);
        else
            await WriteAsync(s, "404 Not Found", "application/json", "{\"error\":{\"code\":404,\"message\":\"File Not Found\"}}");
    }
    catch (Exception e) when (e is IOException or SocketException) { /* client went away */ }
}

async Task CompleteAsync(Stream s, byte[] body)
{
    JsonArray messages;
    JsonArray tools;
    try
    {
        var req = JsonNode.Parse(body)!.AsObject();
        messages = req["messages"]!.AsArray();
        tools = req["tools"]?.AsArray() ?? [];
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
    {
        await WriteAsync(s, "400 Bad Request", "application/json",
            new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = e.Message } }.ToJsonString());
        return;
    }

    var last = messages[^1]!;
    var role = (string?)last["role"];
    var content = last["content"]?.GetValue<string>() ?? "";
    var said = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
    // The longest name wins, so a tool whose name holds another's is still picked right.
    var tool = role != "user" ? null : tools
        .Select(t => (string?)t?["function"]?["name"]).OfType<string>()
        .Where(n => content.Contains(n, StringComparison.Ordinal))
        .OrderByDescending(n => n.Length).FirstOrDefault();

    await s.WriteAsync(Encoding.ASCII.GetBytes(
        "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n"));
    string reply;
    if (tool is not null)
    {
        var arguments = JsonObjectIn(content);
        reply = tool + arguments;
        // The name comes once (the client concatenates names across chunks); arguments follow.
        await EventAsync(s, Delta(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["id"] = $"call_{Interlocked.Increment(ref callCount)}", ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = "" },
        }) }, null));
        await EventAsync(s, Delta(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = arguments },
        }) }, null));
        await EventAsync(s, Delta(new JsonObject(), "tool_calls"));
    }
    else
    {
        reply = role == "tool"
            ? $"The tool {(string?)last["name"]} returned: \"{(content.Length > 300 ? content[..300] + "…" : content)}\""
            : $"No model runs here (llama-server stand-in). You said: {said}";
        // Word by word, as a model streams.
        foreach (var piece in Regex.Split(reply, "(?<= )"))
            await EventAsync(s, Delta(new JsonObject { ["content"] = piece }, null));
        await EventAsync(s, Delta(new JsonObject(), "stop"));
    }
    // Token counts are the request's and reply's lengths at about four characters a token.
    int prompt = (body.Length + 3) / 4, completion = (reply.Length + 3) / 4;
    await EventAsync(s, new JsonObject
    {
        ["choices"] = new JsonArray(),
        ["usage"] = new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion },
    }.ToJsonString());
    await EventAsync(s, "[DONE]");
}

static string Delta(JsonObject delta, string? finish) => new JsonObject
{
    ["object"] = "chat.completion.chunk",
    ["model"] = "solrelix-assistant",
    ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
}.ToJsonString();

static string JsonObjectIn(string text)
{
    // The span from the first '{' to the last '}' is the object, if it parses as one.
    int a = text.IndexOf('{'), b = text.LastIndexOf('}');
    if (a >= 0 && b > a)
        try { if (JsonNode.Parse(text[a..(b + 1)]) is JsonObject o) return o.ToJsonString(); }
        catch (JsonException) { }
    return "{}";
}

static Task EventAsync(Stream s, string payload) =>
    s.WriteAsync(Encoding.UTF8.GetBytes($"data: {payload}\n\n")).AsTask();

static Task WriteAsync(Stream s, string status, string type, string text)
{
    var b = Encoding.UTF8.GetBytes(text);
    return s.WriteAsync(Encoding.ASCII.GetBytes(
        $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {b.Length}\r\nConnection: close\r\n\r\n").Concat(b).ToArray()).AsTask();
}
