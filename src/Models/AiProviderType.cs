/*
 * AI summary providers, serialized to JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace MeetingScribe.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AiProviderType
{
    Ollama,
    LMStudio,
    OpenAI,
    Anthropic,
    Internal
}
