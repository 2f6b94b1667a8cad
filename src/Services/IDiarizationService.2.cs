using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IDiarizationService
{
    /// <summary>
    /// Returns time-ranged speaker labels for the audio file.
    /// </summary>
    Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        string audioFilePath,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Writes speaker labels into the transcription segments in place, based on the diarization
    /// result.
    /// </summary>
    void MergeSpeakersIntoSegments(
        IList<TranscriptionSegment> segments,
        IReadOnlyList<SpeakerSegment> speakers);

    /// <summary>
    /// Diarization requires its models on disk; call DownloadModelsAsync first when this is false.
    /// </summary>
    bool AreModelsDownloaded { get; }
    Task DownloadModelsAsync(IProgress<double>? progress, CancellationToken cancellationToken);
    void DeleteModels();
    double TotalModelSizeMb { get; }
}
