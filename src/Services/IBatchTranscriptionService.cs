/*
 * Contract for transcribing a list of BatchFileItem entries with one model, language and
 * filler-word setting, reporting BatchProgress and taking a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IBatchTranscriptionService
{
    Task ProcessBatchAsync(
        IReadOnlyList<BatchFileItem> files,
        string modelName,
        string language,
        bool removeFillerWords,
        IProgress<BatchProgress>? progress,
        CancellationToken cancellationToken);
}
