namespace MeetingScribe.Models;

/// <summary>
/// Result of an AI summarization of a transcription.
/// </summary>
public sealed class SummaryResult
{
    /// <summary>Concise meeting summary paragraph.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Extracted bullet-point key decisions / insights.</summary>
    public List<string> KeyPoints { get; init; } = [];

    /// <summary>Extracted action items or todos from the meeting.</summary>
    public List<string> ActionItems { get; init; } = [];

    /// <summary>Which AI model generated this summary.</summary>
    public string ModelUsed { get; init; } = string.Empty;

    /// <summary>Time the AI generation took.</summary>
    public TimeSpan GenerationDuration { get; init; }
}
