// Stand-in for a local LM Studio / Ollama server (neither can run here): the endpoints MeetingScribe's
// AiSummaryService calls — GET /v1/models (LM Studio), GET /api/tags (Ollama) and POST
// /v1/chat/completions (OpenAI shape). It holds no language model: the reply is markdown computed from
// the transcript in the user message — its first sentences as overview, its sentences as key points and
// the sentences that announce work (will, should, must, todo, need to) as action items.
// Run: dotnet run --project stubs/AiServer -- http://127.0.0.1:1234/
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AiServer;

public sealed class AiStandInServer(string prefix, bool noModelLoaded = false)
{
    public const string ModelName = "standin-summarizer";
    private readonly HttpListener _listener = new();

    public static async Task Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:1234/";
        var server = new AiStandInServer(prefix);
        // The program's default addresses name localhost, which a 127.0.0.1 prefix does not match.
        if (prefix.Contains("127.0.0.1")) server._listener.Prefixes.Add(prefix.Replace("127.0.0.1", "localhost"));
        server.Start();
        Console.WriteLine($"AI server stand-in on {prefix} (model {ModelName}); Ctrl+C stops it.");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try { var ctx = await _listener.GetContextAsync(); _ = Task.Run(() => HandleAsync(ctx)); }
                catch { }
            }
        });
    }

    public void Stop() => _listener.Close();

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var models = noModelLoaded ? [] : new[] { ModelName };
        var (status, reply) = (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath.TrimEnd('/')) switch
        {
            ("GET", "/v1/models") => (200, (object)new { @object = "list", data = models.Select(m => new { id = m, @object = "model" }) }),
            ("GET", "/api/tags") => (200, new { models = models.Select(m => new { name = m, model = m }) }),
            ("POST", "/v1/chat/completions") when noModelLoaded => (404, new { error = new { message = "No models loaded" } }),
            ("POST", "/v1/chat/completions") => (200, await CompleteAsync(ctx.Request)),
            _ => (404, new { error = new { message = "Unknown endpoint" } }),
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private static async Task<object> CompleteAsync(HttpListenerRequest request)
    {
        using var doc = await JsonDocument.ParseAsync(request.InputStream);
        var model = doc.RootElement.TryGetProperty("model", out var m) ? m.GetString() : ModelName;
        var user = doc.RootElement.GetProperty("messages").EnumerateArray()
            .Last(e => e.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
        return new
        {
            id = $"chatcmpl-{Guid.NewGuid():N}",
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content = Summarize(user) }, finish_reason = "stop" } },
        };
    }

    /// <summary>Markdown with overview, key points and action items taken from the transcript's sentences.</summary>
    private static string Summarize(string userMessage)
    {
        // The transcript follows a label line such as "Meeting transcript:" and a blank line.
        var split = userMessage.IndexOf("\n\n", StringComparison.Ordinal);
        var transcript = split >= 0 && userMessage[..split].TrimEnd().EndsWith(':') ? userMessage[(split + 2)..] : userMessage;
        var sentences = Regex.Split(transcript.Trim(), @"(?<=[.!?])\s+").Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var actions = sentences.Where(s => Regex.IsMatch(s, @"\b(will|should|must|todo|need to)\b", RegexOptions.IgnoreCase)).ToList();

        var sb = new StringBuilder("## Overview\n");
        sb.AppendLine(sentences.Count == 0 ? "The transcript is empty." : string.Join(" ", sentences.Take(3)));
        sb.AppendLine().AppendLine("## Key Points");
        var points = sentences.Except(actions).Take(10).ToList();
        if (points.Count == 0) sb.AppendLine("No key points.");
        foreach (var s in points) sb.AppendLine($"- {s}");
        sb.AppendLine().AppendLine("## Action Items");
        if (actions.Count == 0) sb.AppendLine("No action items.");
        foreach (var s in actions) sb.AppendLine($"- [ ] {s}");
        return sb.ToString();
    }
}
