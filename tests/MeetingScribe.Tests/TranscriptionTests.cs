/*
 * Runs WhisperTranscriptionService end to end. Each test builds a fresh service over new settings
 * and writes model files into those settings with TinyWhisperModel. It then either transcribes
 * generated audio or checks the model list. ffmpeg turns one generated WAV into an MP3 and a 44.1
 * kHz stereo WAV, so the same audio reaches the service in three formats.
 */
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>Local files through WhisperTranscriptionService with the tiny model; model files.</summary>
public class TranscriptionTests
{
    /// <summary>
    /// The settings come back through the out parameter so a test can write the model into the same
    /// SettingsService instance the service was built with.
    /// </summary>
    private static WhisperTranscriptionService NewService(out SettingsService settings)
    {
        settings = new SettingsService();
        return new WhisperTranscriptionService(new GpuManagerService(), settings, new FFmpegSetupService());
    }

    [Fact]
    public async Task WavAndMp3AreTranscribedWithFillerWordsRemovedOnRequest()
    {
        var service = NewService(out var settings);
        TinyWhisperModel.WriteInto(settings);
        var dir = TestEnvironment.NewFolder();
        var wav = TestEnvironment.SineWav(dir, 5);
        var mp3 = Path.Combine(dir, "talk.mp3");
        // Both copies come from the same 5-second WAV, so the expected texts differ only where
        // filler removal is turned on.
        TestEnvironment.Ffmpeg($"-i \"{wav}\" \"{mp3}\"");
        var stereo = Path.Combine(dir, "stereo_44k.wav");
        TestEnvironment.Ffmpeg($"-i \"{wav}\" -ar 44100 -ac 2 \"{stereo}\"");
        var reports = new List<TranscriptionProgress>();

        // The fourth argument requests filler-word removal. Only the MP3 call passes true, with
        // "Auto" as the language, and its expected text drops "um".
        var raw = await service.TranscribeAsync(wav, "tiny", "en", false, new SyncProgress<TranscriptionProgress>(reports.Add), CancellationToken.None);
        var clean = await service.TranscribeAsync(mp3, "tiny", "Auto", true, new SyncProgress<TranscriptionProgress>(_ => { }), CancellationToken.None);
        var recorded = await service.TranscribeAsync(stereo, "tiny", "en", false, new SyncProgress<TranscriptionProgress>(_ => { }), CancellationToken.None);

        Assert.Equal("um hello", raw.FullText);
        Assert.Equal("hello", clean.FullText);
        Assert.Equal("um hello", recorded.FullText);
        Assert.Single(clean.Segments);
        Assert.Equal("tiny", clean.ModelName);
        // SyncProgress reports on the calling thread, so the last entry has been delivered by the
        // time TranscribeAsync returns.
        Assert.Equal(100, reports[^1].Percentage);
    }

    [Fact]
    public async Task AFileThatIsNotAudioFails()
    {
        var service = NewService(out var settings);
        TinyWhisperModel.WriteInto(settings);
        var path = Path.Combine(TestEnvironment.NewFolder(), "notes.mp3");
        await File.WriteAllTextAsync(path, "this is not audio");
        // Checking IsCancellationRequested afterwards shows that the exception came from the bad
        // input and not from the timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await Assert.ThrowsAnyAsync<Exception>(() =>
            service.TranscribeAsync(path, "tiny", "en", false, new SyncProgress<TranscriptionProgress>(_ => { }), cts.Token));
        Assert.False(cts.IsCancellationRequested);
    }

    [Fact]
    public async Task ModelsAreListedAsDownloadedAndDeleted()
    {
        var service = NewService(out var settings);
        // The model is written under "base", and the listing and deletion below work on that name.
        TinyWhisperModel.WriteInto(settings, "base");

        Assert.True(service.IsModelDownloaded("base"));
        Assert.True((await service.GetAvailableModelsAsync()).Single(m => m.Name == "base").IsDownloaded);
        service.DeleteModel("base");
        Assert.False(service.IsModelDownloaded("base"));
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before the call returns.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
