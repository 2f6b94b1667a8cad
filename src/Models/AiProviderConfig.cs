/*
 * Stores the chosen AI provider and its settings, and derives from the provider type whether it
 * runs locally, whether it needs a key, which base address and model to use, and a display name.
 * Only the settable properties are serialized.
 */
using System.Text.Json.Serialization;
using MeetingScribe.Helpers;

namespace MeetingScribe.Models;

public sealed class AiProviderConfig
{
    public AiProviderType Type { get; set; } = AiProviderType.LMStudio;
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public bool AutoSummarize { get; set; }

    [JsonIgnore]
    public bool IsLocal => Type is AiProviderType.Ollama or AiProviderType.LMStudio;

    [JsonIgnore]
    public bool NeedsApiKey => Type is AiProviderType.OpenAI or AiProviderType.Anthropic;

    /// <summary>
    /// Local providers fall back to a fixed localhost address when BaseUrl is empty. Both hosted
    /// providers ignore BaseUrl and always use their fixed address.
    /// </summary>
    [JsonIgnore]
    public string EffectiveBaseUrl => Type switch
    {
        AiProviderType.Ollama => string.IsNullOrEmpty(BaseUrl) ? "http://localhost:11434" : BaseUrl,
        AiProviderType.LMStudio => string.IsNullOrEmpty(BaseUrl) ? "http://localhost:1234" : BaseUrl,
        AiProviderType.OpenAI => "https://api.openai.com",
        AiProviderType.Anthropic => "https://api.anthropic.com",
        _ => BaseUrl,
    };

    /// <summary>
    /// An empty Model becomes a fixed default for OpenAI, Anthropic and LMStudio. Ollama and
    /// unlisted types return Model as stored, possibly empty.
    /// </summary>
    [JsonIgnore]
    public string EffectiveModel => Type switch
    {
        AiProviderType.OpenAI => string.IsNullOrEmpty(Model) ? "gpt-4o-mini" : Model,
        AiProviderType.Anthropic => string.IsNullOrEmpty(Model) ? "claude-sonnet-4-6" : Model,
        AiProviderType.LMStudio => string.IsNullOrEmpty(Model) ? "default" : Model,
        _ => Model,
    };

    [JsonIgnore]
    public string DisplayName => Type switch
    {
        AiProviderType.Ollama => Loc.SetOllamaLocal,
        AiProviderType.LMStudio => Loc.SetLmStudioLocal,
        AiProviderType.OpenAI => "OpenAI",
        AiProviderType.Anthropic => "Anthropic (Claude)",
        _ => Type.ToString(),
    };
}
