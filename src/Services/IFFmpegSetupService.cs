/*
 * Contract for checking whether FFmpeg is available, getting its path or null, and downloading it
 * with double-valued progress and optional cancellation.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeetingScribe.Services;

public interface IFFmpegSetupService
{
    Task<bool> IsFFmpegAvailableAsync();
    Task<string?> GetFFmpegPathAsync();
    Task DownloadFFmpegAsync(IProgress<double>? progress, CancellationToken ct = default);
}
