using MeetingScribe.Helpers;

namespace MeetingScribe.Models;

/// <summary>
/// Reports transcription progress during processing.
/// </summary>
public sealed class TranscriptionProgress
{
    /// <summary>Progress as percentage (0-100).</summary>
    public required int Percentage { get; init; }

    /// <summary>Current processing status message.</summary>
    public required string StatusText { get; init; }

    /// <summary>Static factory for loading model.</summary>
    public static TranscriptionProgress Loading(string model)
        => new() { Percentage = 0, StatusText = string.Format(Loc.ProgressLoading, model) };

    /// <summary>Static factory for active transcription.</summary>
    public static TranscriptionProgress Transcribing(int percent)
        => new() { Percentage = percent, StatusText = string.Format(Loc.ProgressTranscribing, percent) };

    /// <summary>Static factory for post-processing step.</summary>
    public static TranscriptionProgress PostProcessing()
        => new() { Percentage = 95, StatusText = Loc.ProgressPostProcessing };

    /// <summary>Static factory for completion.</summary>
    public static TranscriptionProgress Done()
        => new() { Percentage = 100, StatusText = Loc.ProgressDone };
}
