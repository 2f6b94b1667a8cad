namespace MeetingScribe.Models;

/// <summary>
/// Final result of a transcription operation.
/// </summary>
public sealed class TranscriptionResult
{
    /// <summary>The complete transcription text.</summary>
    public required string FullText { get; init; }

    /// <summary>Individual segments with timestamps.</summary>
    public required IReadOnlyList<TranscriptionSegment> Segments { get; init; }

    /// <summary>Detected language code (ISO 639-1).</summary>
    public required string DetectedLanguage { get; init; }

    /// <summary>Confidence score for detected language (0.0–1.0).</summary>
    public required double LanguageProbability { get; init; }

    /// <summary>Total duration of the processed audio.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>Which Whisper model was used.</summary>
    public required string ModelName { get; init; }

    /// <summary>When the transcription was completed (UTC).</summary>
    public required DateTimeOffset TranscribedAt { get; init; }
}
