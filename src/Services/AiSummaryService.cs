/*
 * Turns a meeting transcript into a markdown summary by calling the configured provider's chat
 * HTTP endpoint. GenerateSummaryAsync first cuts the transcript to length and builds the prompts.
 * For a local provider with no model set, it picks a model through GetAvailableModelsAsync. It
 * then calls either the Anthropic messages endpoint or an OpenAI-compatible chat endpoint, removes
 * think blocks from the reply, and has ParseSummaryResult sort bullet lines into key points and
 * action items. All requests go through one static HttpClient.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeetingScribe.Helpers;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public sealed partial class AiSummaryService : IAiSummaryService
{
    /// <summary>
    /// This is a count of characters, not tokens: a 40,000-character transcript is sent as its
    /// first 32,000 characters plus a blank line and the localized truncation note.
    /// </summary>
    private const int MaxTranscriptLength = 32000;
    private const double Temperature = 0.3;
    /// <summary>
    /// Sent as max_tokens on every Anthropic request, but only to OpenAI-compatible providers that
    /// are not local.
    /// </summary>
    private const int MaxTokens = 4096;

    /// <summary>
    /// This client is shared by all instances and calls. Its five-minute timeout covers model
    /// listing as well as generation, and a reply slower than that ends the call with a
    /// TaskCanceledException unless ct cancels first.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// A null or empty language tells the model to match the transcript's language; any other value
    /// forces every heading and line into that language. The requested ## headings are what
    /// ParseSummaryResult later splits on.
    /// </summary>
    private static string BuildSystemPrompt(string? language)
    {
        var lang = string.IsNullOrEmpty(language) ? null : language;
        var langRule = lang == null
            ? "Write everything in the same language as the transcript."
            : $"Write EVERYTHING in {lang} — all headings, all text, all bullet points. Nothing in any other language.";
        return $"""
            You are a professional meeting assistant.
            Create a structured summary with exactly 3 sections:
            1. A short overview (3-5 sentences) under a heading
            2. The most important points as bullet list under a heading
            3. Action items / tasks as checklist under a heading

            Use markdown ## headings for each section.
            CRITICAL RULE: {langRule}
            Respond DIRECTLY without thinking process.
            """;
    }

    public async Task<SummaryResult> GenerateSummaryAsync(
        string transcriptText, AiProviderConfig provider, string? outputLanguage,
        IProgress<string> progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        var text = transcriptText.Length > MaxTranscriptLength
            ? transcriptText[..MaxTranscriptLength] + "\n\n" + Loc.AiTruncated
            : transcriptText;

        var systemMsg = BuildSystemPrompt(outputLanguage);
        var userMsg = $"Meeting transcript:\n\n{text}";

        // Auto-detect model if empty (local providers)
        if (provider.IsLocal && string.IsNullOrEmpty(provider.EffectiveModel))
        {
            // A local provider with no model asks the server for its list and takes the first
            // entry. Writing it into provider.Model changes the caller's config object as well.
            progress.Report(Loc.AiAutoDetectModel);
            var models = await GetAvailableModelsAsync(provider, ct);
            // An empty list here also covers every failure inside GetAvailableModelsAsync, because
            // that method returns an empty list instead of throwing.
            if (models.Count == 0)
                throw new InvalidOperationException(string.Format(Loc.AiNoModelLoaded, provider.DisplayName));
            provider.Model = models[0];
        }

        progress.Report(string.Format(Loc.AiSendingRequest, provider.DisplayName));

        string result;
        // Only the Anthropic type takes its own path; every other provider type is sent to the
        // OpenAI-compatible endpoint.
        if (provider.Type == AiProviderType.Anthropic)
            result = await CallAnthropicAsync(provider, systemMsg, userMsg, progress, ct);
        else
            result = await CallOpenAiCompatibleAsync(provider, systemMsg, userMsg, progress, ct);

        // Strip <think>...</think> blocks (Qwen3, DeepSeek reasoning models)
        result = ThinkTagRegex().Replace(result, "").Trim();

        sw.Stop();
        progress.Report(Loc.AiSummaryGenerated);
        // The elapsed time passed on includes model detection as well as the request itself.
        return ParseSummaryResult(result, sw.Elapsed, provider.EffectiveModel);
    }

    /// <summary>
    /// Ollama models come from /api/tags and all other providers from /v1/models. Any exception,
    /// including cancellation, non-success status or malformed JSON, is turned into an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAvailableModelsAsync(AiProviderConfig provider, CancellationToken ct)
    {
        try
        {
            if (provider.Type == AiProviderType.Ollama)
                return await GetOllamaModelsAsync(provider, ct);

            // OpenAI-compatible /v1/models endpoint (LM Studio, OpenAI, OpenRouter, etc.)
            var url = $"{provider.EffectiveBaseUrl}/v1/models";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(request, provider);
            using var response = await Http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var models = new List<string>();

            // A reply without a data property gives an empty list, and entries whose id is null or
            // empty are skipped.
            if (doc.RootElement.TryGetProperty("data", out var dataArray))
            {
                foreach (var item in dataArray.EnumerateArray())
                {
                    var id = item.GetProperty("id").GetString();
                    if (!string.IsNullOrEmpty(id))
                        models.Add(id);
                }
            }

            return models;
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Returns true only when at least one model is listed, so a reachable server with no models
    /// counts as a failed test.
    /// </summary>
    public async Task<bool> TestConnectionAsync(AiProviderConfig provider, CancellationToken ct)
    {
        try
        {
            var models = await GetAvailableModelsAsync(provider, ct);
            return models.Count > 0;
        }
        catch { return false; }
    }

    private async Task<string> CallOpenAiCompatibleAsync(AiProviderConfig provider, string systemMsg, string userMsg,
        IProgress<string> statusUpdate, CancellationToken ct)
    {
        var url = $"{provider.EffectiveBaseUrl}/v1/chat/completions";
        // Local providers get no max_tokens field. In both shapes stream is false, so the whole
        // reply arrives as one JSON body.
        object payload = provider.IsLocal
            ? new { model = provider.EffectiveModel, messages = new[] { new { role = "system", content = systemMsg }, new { role = "user", content = userMsg } }, temperature = Temperature, stream = false }
            : new { model = provider.EffectiveModel, messages = new[] { new { role = "system", content = systemMsg }, new { role = "user", content = userMsg } }, max_tokens = MaxTokens, temperature = Temperature, stream = false };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        AddAuthHeaders(request, provider);
        statusUpdate.Report(Loc.AiWaitingResponse);
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // Only the first choice is read; a reply without choices throws, and that exception
        // reaches the caller of GenerateSummaryAsync.
        var message = doc.RootElement.GetProperty("choices")[0].GetProperty("message");
        var text = message.TryGetProperty("content", out var contentProp) ? contentProp.GetString() ?? "" : "";

        // Qwen3/DeepSeek may put content in reasoning_content with empty content
        if (string.IsNullOrWhiteSpace(text) && message.TryGetProperty("reasoning_content", out var reasoningProp))
            text = reasoningProp.GetString() ?? "";

        return text;
    }

    private async Task<string> CallAnthropicAsync(AiProviderConfig provider, string systemMsg, string userMsg,
        IProgress<string> statusUpdate, CancellationToken ct)
    {
        var url = $"{provider.EffectiveBaseUrl}/v1/messages";
        var payload = new
        {
            model = provider.EffectiveModel,
            max_tokens = MaxTokens,
            temperature = Temperature,
            system = systemMsg,
            messages = new[] { new { role = "user", content = userMsg } }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        // Anthropic requests authenticate with x-api-key instead of AddAuthHeaders, and always
        // carry the fixed API version header.
        request.Headers.Add("x-api-key", provider.ApiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        statusUpdate.Report(Loc.AiWaitingResponse);
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // Only the text of the first content block is kept, and a null text becomes an empty
        // string.
        var text = doc.RootElement
            .GetProperty("content")[0]
            .GetProperty("text")
            .GetString();

        return text ?? string.Empty;
    }

    private static async Task<IReadOnlyList<string>> GetOllamaModelsAsync(AiProviderConfig provider, CancellationToken ct)
    {
        // Errors here are not caught locally; GetAvailableModelsAsync catches them and returns an
        // empty list.
        var url = $"{provider.EffectiveBaseUrl}/api/tags";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        var models = new List<string>();

        if (doc.RootElement.TryGetProperty("models", out var modelsArray))
        {
            foreach (var m in modelsArray.EnumerateArray())
            {
                var name = m.GetProperty("name").GetString();
                if (!string.IsNullOrEmpty(name))
                    models.Add(name);
            }
        }

        return models;
    }

    /// <summary>
    /// Only the OpenAI type with a non-empty key gets a Bearer header, so other OpenAI-compatible
    /// servers are called without authorization.
    /// </summary>
    private static void AddAuthHeaders(HttpRequestMessage request, AiProviderConfig provider)
    {
        if (provider.Type == AiProviderType.OpenAI && !string.IsNullOrEmpty(provider.ApiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey);
        }
    }

    /// <summary>
    /// Summary keeps the full markdown. Each "## " line becomes the current section, lowercased.
    /// Bullet lines starting with "- " or "* " go into a list chosen by substrings of that heading,
    /// and bullets under other headings or before any heading are dropped. For example, "## Action
    /// Items" followed by "- [ ] Send notes" adds "Send notes" to actionItems.
    /// </summary>
    private static SummaryResult ParseSummaryResult(string text, TimeSpan duration, string model)
    {
        var keyPoints = new List<string>();
        var actionItems = new List<string>();

        // Store raw text with markdown — renderer handles formatting
        var summary = text;

        // Trim removes the '\r' left by CRLF line endings, so "## " headings are still matched.
        var lines = text.Split('\n');
        var currentSection = "";

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("## "))
            {
                currentSection = trimmed.ToLowerInvariant();
            }
            else if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
            {
                // Strips a done mark and leading bracket and space characters, so checklist items
                // like "- [ ] Call" and "- [x] Call" both become "Call".
                var item = System.Text.RegularExpressions.Regex.Replace(trimmed[2..], @"^\[[xX]\]", "").TrimStart('[', ']', ' ');
                // The key-point substrings are tested first, so a heading such as "## key action
                // items" sends its bullets to key points.
                if (currentSection.Contains("punkt") || currentSection.Contains("key") || currentSection.Contains("insight"))
                    keyPoints.Add(item);
                else if (currentSection.Contains("action") || currentSection.Contains("aufgab") || currentSection.Contains("todo"))
                    actionItems.Add(item);
            }
        }

        return new SummaryResult
        {
            Summary = summary,
            KeyPoints = keyPoints,
            ActionItems = actionItems,
            GenerationDuration = duration,
            ModelUsed = model
        };
    }

    /// <summary>
    /// The match is non-greedy and spans newlines, so each think block is removed on its own. An
    /// unclosed &lt;think&gt; tag is left in the text.
    /// </summary>
    [GeneratedRegex(@"<think>[\s\S]*?</think>", RegexOptions.IgnoreCase)]
    private static partial Regex ThinkTagRegex();
}
