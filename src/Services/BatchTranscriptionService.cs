/*
 * Transcribes a list of audio files one at a time, saves each result as a meeting in the library,
 * and updates each item's Status, Progress and ErrorMessage in place while reporting
 * BatchProgress. On the free tier the library size is checked again before each file. A failure on
 * one file is recorded and the loop moves on. Cancellation marks the current file and rethrows, so
 * later files keep their earlier status.
 */
using MeetingScribe.Helpers;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public sealed class BatchTranscriptionService : IBatchTranscriptionService
{
    private readonly ITranscriptionService _transcriptionService;
    private readonly IMeetingLibraryService _meetingLibrary;
    private readonly ILicenseService _licenseService;

    public BatchTranscriptionService(
        ITranscriptionService transcriptionService,
        IMeetingLibraryService meetingLibrary,
        ILicenseService licenseService)
    {
        _transcriptionService = transcriptionService;
        _meetingLibrary = meetingLibrary;
        _licenseService = licenseService;
    }

    public async Task ProcessBatchAsync(
        IReadOnlyList<BatchFileItem> files,
        string modelName,
        string? language,
        bool removeFillerWords,
        IProgress<BatchProgress> progress,
        CancellationToken cancellationToken)
    {
        // The license state is read once, so a change during the batch does not alter the limit.
        var isLicensed = _licenseService.CurrentState.IsLicensed;
        var maxMeetings = FeatureGate.MaxLibraryMeetings(isLicensed);

        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Free-tier library limit: stop the batch once the library is full
            if (maxMeetings < int.MaxValue)
            {
                // The library is loaded again before each file, so meetings saved earlier in this
                // batch count too. For example, with a limit of 5 and 4 stored meetings, the first
                // file is saved and every later one is marked Error.
                var current = await _meetingLibrary.GetAllMeetingsAsync(MeetingSortOrder.DateDesc);
                if (current.Count >= maxMeetings)
                {
                    var fileItem2 = files[i];
                    fileItem2.Status = Models.BatchFileStatus.Error;
                    fileItem2.ErrorMessage = string.Format(Helpers.Loc.TransLibraryFull, maxMeetings);
                    progress.Report(new BatchProgress { FileIndex = i, TotalFiles = files.Count, FileProgress = 0, StatusText = fileItem2.ErrorMessage });
                    // The loop continues instead of stopping, so each remaining file gets its own
                    // library-full error and progress report.
                    continue;
                }
            }

            var fileItem = files[i];
            fileItem.Status = Models.BatchFileStatus.Processing;
            fileItem.Progress = 0;

            progress.Report(new BatchProgress
            {
                FileIndex = i,
                TotalFiles = files.Count,
                FileProgress = 0,
                StatusText = string.Format(Helpers.Loc.BatchProcessingFile, fileItem.FileName)
            });

            try
            {
                // The for-loop variable is shared across iterations, so this copy keeps the
                // progress callback reporting this file's index even if it runs later.
                var fileIndex = i;
                var fileProgress = new Progress<TranscriptionProgress>(p =>
                {
                    fileItem.Progress = p.Percentage;
                    progress.Report(new BatchProgress { FileIndex = fileIndex, TotalFiles = files.Count, FileProgress = p.Percentage, StatusText = $"{fileItem.FileName}: {p.StatusText}" });
                });

                var result = await _transcriptionService.TranscribeAsync(
                    fileItem.FilePath, modelName, language, removeFillerWords,
                    fileProgress, cancellationToken);

                // The title is the file name without its extension, and the meeting points at the
                // original audio file rather than a copy.
                var meeting = new Models.Meeting
                {
                    Title = Path.GetFileNameWithoutExtension(fileItem.FileName),
                    Date = DateTime.Now,
                    Duration = result.Duration,
                    AudioFilePath = fileItem.FilePath,
                    TranscriptText = result.FullText,
                    Segments = result.Segments.ToList(),
                    ModelUsed = result.ModelName,
                    Language = result.DetectedLanguage
                };

                await _meetingLibrary.SaveMeetingAsync(meeting);

                fileItem.Status = Models.BatchFileStatus.Done;
                fileItem.Progress = 100;
            }
            catch (OperationCanceledException)
            {
                // The file being cancelled is marked as cancelled, and the rethrow then ends the
                // whole batch.
                fileItem.Status = Models.BatchFileStatus.Error;
                fileItem.ErrorMessage = Helpers.Loc.TransCancelled;
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including one from saving, marks only this file and lets
                // the loop go on to the next one.
                fileItem.Status = Models.BatchFileStatus.Error;
                fileItem.ErrorMessage = ex.Message;
            }
        }
    }
}
