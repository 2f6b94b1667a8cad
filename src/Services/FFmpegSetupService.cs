/*
 * Finds or installs the ffmpeg and ffprobe executables and points FFMpegCore at them. Availability
 * is checked first in a per-user folder under application data, then by running ffmpeg from the
 * system PATH. The answer is cached in the instance, so later calls return immediately.
 * DownloadFFmpegAsync fetches a zip archive, extracts both executables into that folder,
 * configures FFMpegCore and marks the cache as available.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using FFMpegCore;

namespace MeetingScribe.Services;

public sealed class FFmpegSetupService : IFFmpegSetupService
{
    private const string DownloadUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    private static readonly string FFmpegFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MeetingScribe", "ffmpeg");

    private static readonly string FFmpegExePath = Path.Combine(FFmpegFolder, "ffmpeg.exe");
    private static readonly string FFprobeExePath = Path.Combine(FFmpegFolder, "ffprobe.exe");

    /// <summary>
    /// Null until the first check. After that, both true and false stick for this instance, and
    /// only a finished download turns a cached false into true.
    /// </summary>
    private bool? _cachedAvailable;

    public async Task<bool> IsFFmpegAvailableAsync()
    {
        if (_cachedAvailable.HasValue) return _cachedAvailable.Value;

        // Check our managed location first
        if (File.Exists(FFmpegExePath))
        {
            ConfigureFFmpegPath();
            _cachedAvailable = true;
            return true;
        }

        // Check system PATH
        var result = await Task.Run(() =>
        {
            try
            {
                // A PATH copy counts only if "ffmpeg -version" exits with code 0 within three
                // seconds. A missing executable throws and is treated as unavailable, and no
                // binary folder is configured in this case.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "ffmpeg",
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = System.Diagnostics.Process.Start(psi);
                // The && short-circuit ensures ExitCode is read only after WaitForExit has
                // succeeded.
                return p?.WaitForExit(3000) == true && p.ExitCode == 0;
            }
            catch { return false; }
        });

        _cachedAvailable = result;
        return result;
    }

    /// <summary>
    /// Returns the managed folder only when its ffmpeg.exe exists. Otherwise it runs the
    /// availability check for its caching effect and returns null, even when ffmpeg is reachable on
    /// PATH.
    /// </summary>
    public async Task<string?> GetFFmpegPathAsync()
    {
        if (File.Exists(FFmpegExePath))
            return FFmpegFolder;
        await IsFFmpegAvailableAsync();
        return null;
    }

    public async Task DownloadFFmpegAsync(IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(FFmpegFolder);
        // The archive uses a fixed name in the temp folder and is deleted in the finally block on
        // success, failure or cancellation.
        var zipPath = Path.Combine(Path.GetTempPath(), "meetingscribe_ffmpeg.zip");

        try
        {
            progress.Report(0);

            // Download
            using var httpClient = new HttpClient();
            // ResponseHeadersRead lets the body be streamed in 80 KB chunks with progress, instead
            // of being buffered whole first.
            using var response = await httpClient.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header, progress is computed against 100,000,000 bytes.
            var totalBytes = response.Content.Headers.ContentLength ?? 100_000_000;
            var downloaded = 0L;

            await using (var stream = await response.Content.ReadAsStreamAsync(ct))
            await using (var fileStream = File.Create(zipPath))
            {
                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    downloaded += bytesRead;
                    // The download covers 0 to 80 percent: 50,000,000 of 100,000,000 bytes reports
                    // 40.
                    progress.Report((double)downloaded / totalBytes * 80.0); // 0-80%
                }
            }

            ct.ThrowIfCancellationRequested();
            progress.Report(85);

            // Extract ffmpeg.exe and ffprobe.exe from the zip
            await Task.Run(() =>
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                // Entries are matched by file name alone, whatever their folder in the archive,
                // and overwrite existing copies; the token passed to Task.Run is observed only
                // before extraction starts.
                foreach (var entry in archive.Entries)
                {
                    if (entry.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                        entry.ExtractToFile(FFmpegExePath, overwrite: true);
                    else if (entry.Name.Equals("ffprobe.exe", StringComparison.OrdinalIgnoreCase))
                        entry.ExtractToFile(FFprobeExePath, overwrite: true);
                }
            }, ct);

            progress.Report(95);

            // Configuration and the cached flag are set only after extraction, so an earlier
            // exception leaves both unchanged.
            ConfigureFFmpegPath();
            _cachedAvailable = true;
            progress.Report(100);
        }
        finally
        {
            // Clean up zip
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
        }
    }

    /// <summary>
    /// Sets FFMpegCore's global binary folder, which affects every later FFMpegCore call in the
    /// process.
    /// </summary>
    private static void ConfigureFFmpegPath()
    {
        GlobalFFOptions.Configure(opt => opt.BinaryFolder = FFmpegFolder);
    }
}
