/*
 * Tests UrlDownloadService against a local HTTP server. In the main test, FileServer serves a
 * generated WAV, the service fetches it through yt-dlp, and the result is transcribed with the
 * tiny model and then deleted. Two more tests cover a URL that answers 404 and a configured yt-dlp
 * path that does not exist. Both expect a MeetingScribeException whose message is built from Loc
 * strings.
 */
using System.Net;
using System.Net.Sockets;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>A WAV served on 127.0.0.1 is fetched by Debian's yt-dlp and transcribed.</summary>
public class UrlDownloadTests
{
    /// <summary>Serves one file at /talk.wav and answers 404 to everything else.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public FileServer(string path)
        {
            // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped
            // after reading the port so HttpListener can register that port in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The request loop runs as a discarded background task and handles one request at a
            // time. It runs until Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    if (context.Request.Url!.AbsolutePath == "/talk.wav")
                    {
                        context.Response.ContentType = "audio/wav";
                        // The file is read again on every request. ContentLength64 is set before
                        // the body is written so the response has an exact length.
                        var bytes = await File.ReadAllBytesAsync(path);
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes);
                    }
                    else context.Response.StatusCode = 404;
                    // Close runs on both branches, so a 404 response is also completed and sent.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task AServedWavIsDownloadedAndTranscribed()
    {
        var settings = new SettingsService();
        TinyWhisperModel.WriteInto(settings);
        using var server = new FileServer(TestEnvironment.SineWav(TestEnvironment.NewFolder(), 5));
        var service = new UrlDownloadService(settings);
        var reports = new List<UrlDownloadProgress>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        Assert.True(await service.IsAvailableAsync());
        // The returned path is deleted in the finally block, even when transcription or an
        // assertion fails.
        var file = await service.DownloadAudioAsync(server.Url + "talk.wav", new SyncProgress<UrlDownloadProgress>(reports.Add), cts.Token);
        try
        {
            var whisper = new WhisperTranscriptionService(new GpuManagerService(), settings, new FFmpegSetupService());
            var result = await whisper.TranscribeAsync(file, "tiny", "en", false, new SyncProgress<TranscriptionProgress>(_ => { }), cts.Token);

            Assert.Equal("um hello", result.FullText);
            Assert.Equal(Loc.DlStarting, reports[0].StatusText);
            // Expects one report whose text is Loc.DlDownloading formatted with 100.0 and whose
            // Percentage is 100.
            Assert.Contains(reports, r => r.StatusText == string.Format(Loc.DlDownloading, 100.0) && r.Percentage == 100);
            Assert.Equal(Loc.DlComplete, reports[^1].StatusText);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task AUrlAnswering404FailsWithTheYtDlpError()
    {
        using var server = new FileServer(TestEnvironment.SineWav(TestEnvironment.NewFolder(), 1));
        var service = new UrlDownloadService(new SettingsService());

        var ex = await Assert.ThrowsAsync<MeetingScribeException>(() =>
            service.DownloadAudioAsync(server.Url + "missing.wav", null, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token));

        // The message must begin with Loc.DlError formatted with 1 and "ERROR:", and must carry
        // the 404 status from yt-dlp's output.
        Assert.StartsWith(string.Format(Loc.DlError, 1, "ERROR:"), ex.Message);
        Assert.Contains("404", ex.Message);
    }

    [Fact]
    public async Task AYtDlpPathThatDoesNotExistIsReportedAsNotFound()
    {
        var settings = new SettingsService();
        settings.Settings.YtDlpPath = Path.Combine(TestEnvironment.NewFolder(), "yt-dlp");
        var service = new UrlDownloadService(settings);

        Assert.False(await service.IsAvailableAsync());
        var ex = await Assert.ThrowsAsync<MeetingScribeException>(() =>
            service.DownloadAudioAsync("http://127.0.0.1:9/a.wav", null, CancellationToken.None));
        Assert.Equal(Loc.DlYtdlpNotFound, ex.Message);
    }
}
