/*
 * Contract for transcribing audio taken from an IAudioRecorderService, delivering segments and
 * status text through events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface ILiveTranscriptionService
{
    Task StartAsync(
        IAudioRecorderService recorder,
        string language,
        CancellationToken cancellationToken);

    event Action<TranscriptionSegment>? SegmentReceived;
    event Action<string>? StatusChanged;
}
