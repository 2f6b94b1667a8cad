/*
 * Defines the speaker diarization contract and its data types. DiarizeAsync turns an audio file
 * into speaker-labelled time ranges, and MergeSpeakersIntoSegments applies those to transcription
 * segments. Further members check, download and delete the models. DiarizationProgress provides
 * factories that pair a percentage with a localized status text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeetingScribe.Models;
using MeetingScribe.Helpers;

namespace MeetingScribe.Services;

public interface IDiarizationService
{
    Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        string audioFilePath,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken);

    void MergeSpeakersIntoSegments(
        IList<TranscriptionSegment> segments,
        IReadOnlyList<SpeakerSegment> speakers);

    bool AreModelsDownloaded { get; }
    Task DownloadModelsAsync(IProgress<double>? progress, CancellationToken cancellationToken);
    void DeleteModels();
    double TotalModelSizeMb { get; }
}

/// <summary>
/// A mutable time range with a speaker label; Speaker defaults to empty rather than null.
/// </summary>
public sealed class SpeakerSegment
{
    public double StartSec { get; set; }
    public double EndSec { get; set; }
    public string Speaker { get; set; } = string.Empty;
}

public sealed class DiarizationProgress
{
    public double Percentage { get; init; }
    public string StatusText { get; init; } = string.Empty;

    public static DiarizationProgress Downloading(double pct) =>
        new() { Percentage = pct, StatusText = Loc.DiaDownloading };

    public static DiarizationProgress Analyzing(double pct) =>
        new() { Percentage = pct, StatusText = Loc.DiaAnalyzing };

    /// <summary>
    /// Always reports 100 percent and inserts the speaker count into the localized format string.
    /// </summary>
    public static DiarizationProgress Done(int speakers) =>
        new() { Percentage = 100, StatusText = string.Format(Loc.DiaSpeakersFound, speakers) };
}
