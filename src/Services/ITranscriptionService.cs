/*
 * Transcribes a file with a named model and language, optionally removing filler words, while
 * reporting progress and honouring cancellation; it also lists available models, downloads them
 * with fractional progress, checks whether one is downloaded and deletes it by name.
 */
using MeetingScribe.Models;
namespace MeetingScribe.Services;
public interface ITranscriptionService
{
    Task<TranscriptionResult> TranscribeAsync(string filePath, string modelName, string language, bool removeFillerWords, IProgress<TranscriptionProgress>? progress, CancellationToken cancellationToken);
    Task<IReadOnlyList<WhisperModelInfo>> GetAvailableModelsAsync();
    Task DownloadModelAsync(string modelName, IProgress<double>? progress, CancellationToken cancellationToken);
    bool IsModelDownloaded(string modelName);
    void DeleteModel(string modelName);
}
