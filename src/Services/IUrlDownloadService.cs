/*
 * Downloads audio from a URL with progress and cancellation, returning a string, and reports
 * asynchronously whether downloading is available.
 */
namespace MeetingScribe.Services;

public interface IUrlDownloadService
{
    Task<string> DownloadAudioAsync(string url, IProgress<UrlDownloadProgress>? progress, CancellationToken cancellationToken);

    Task<bool> IsAvailableAsync();
}
