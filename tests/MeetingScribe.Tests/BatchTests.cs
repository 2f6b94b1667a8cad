/*
 * Runs BatchTranscriptionService end to end, with real Whisper transcription on the tiny model,
 * the shared meeting library and the licence service. The Library collection keeps these tests
 * from running in parallel with the other tests in that collection that use the same library
 * folder. FilesInEmptyLibraryAsync must run first in each test: it deletes every stored meeting
 * and then copies one 2-second sine WAV under each requested name. The tests then check which
 * files become meetings, what status each row last showed, and how a cancel leaves the files.
 */
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>
/// BatchTranscriptionService in the trial (no key can license it) with the tiny Whisper model.
/// The trial library limit counts the shared library folder, so each test empties it first.
/// </summary>
[Collection("Library")]
public class BatchTests
{
    private readonly MeetingLibraryService _library = new();
    private readonly BatchTranscriptionService _batch;
    /// <summary>
    /// A fresh folder for each test instance, so the copied file names cannot clash with earlier
    /// runs.
    /// </summary>
    private readonly string _dir = TestEnvironment.NewFolder();

    public BatchTests()
    {
        var settings = new SettingsService();
        // Its own model name: other collections rewrite ggml-tiny.bin while they run.
        TinyWhisperModel.WriteInto(settings, "batch");
        _batch = new BatchTranscriptionService(
            new WhisperTranscriptionService(new GpuManagerService(), settings, new FFmpegSetupService()), _library, new LicenseService());
    }

    private async Task<List<BatchFileItem>> FilesInEmptyLibraryAsync(params string[] names)
    {
        // Emptying the library first makes the trial count start from zero.
        foreach (var m in await _library.GetAllMeetingsAsync()) await _library.DeleteMeetingAsync(m.Id);
        var wav = TestEnvironment.SineWav(_dir, 2);
        return names.Select(n =>
        {
            // Every file gets the same audio. Passing the same name twice would make File.Copy
            // throw, because the target already exists.
            File.Copy(wav, Path.Combine(_dir, n + ".wav"));
            return new BatchFileItem { FileName = n + ".wav", FilePath = Path.Combine(_dir, n + ".wav") };
        }).ToList();
    }

    [Fact]
    public async Task FilesAreSavedAsMeetingsUntilTheTrialLibraryHoldsFive()
    {
        var files = await FilesInEmptyLibraryAsync("standup", "broken", "review", "retro");
        File.WriteAllText(files[1].FilePath, "not audio");
        // Worked count: 3 old meetings, then "standup" makes 4. "broken" fails and is not saved.
        // "review" makes 5, the limit. "retro" is then refused with the library-full message.
        for (var i = 0; i < 3; i++) await _library.SaveMeetingAsync(new Meeting { Title = $"old {i}" });
        // What each row shows: the StatusText last announced to the bound list.
        var shown = new Dictionary<BatchFileItem, string>();
        // Subscribing before the batch starts records every StatusText change. The dictionary
        // keeps only the last value for each file.
        foreach (var f in files)
            f.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BatchFileItem.StatusText)) shown[f] = f.StatusText; };
        // The two-minute token bounds a run that hangs, so the test fails instead of waiting
        // forever.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));

        await _batch.ProcessBatchAsync(files, "batch", "en", false, new SyncProgress<BatchProgress>(_ => { }), cts.Token);

        var meetings = await _library.GetAllMeetingsAsync();
        Assert.Equal(5, meetings.Count);
        Assert.Equal(BatchFileStatus.Done, files[0].Status);
        Assert.Equal(BatchFileStatus.Done, files[2].Status);
        Assert.Equal("um hello", meetings.Single(m => m.Title == "review").TranscriptText);
        Assert.Equal(BatchFileStatus.Error, files[1].Status);
        Assert.False(string.IsNullOrEmpty(files[1].ErrorMessage));
        Assert.Equal(files[1].ErrorMessage, shown[files[1]]);
        Assert.Equal(BatchFileStatus.Error, files[3].Status);
        Assert.Equal(string.Format(Loc.TransLibraryFull, 5), shown[files[3]]);
        // The refused file is never started, so its progress stays at 0.
        Assert.Equal(0, files[3].Progress);
        Assert.DoesNotContain(meetings, m => m.Title is "retro" or "broken");
    }

    [Fact]
    public async Task ACancelMarksTheCurrentFileAndStopsTheBatch()
    {
        var files = await FilesInEmptyLibraryAsync("first", "second");
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // The cancel fires inside the first progress report for file 0. That file is therefore
        // stopped partway and marked with the cancel message. The second file is never started, so
        // it stays Pending and nothing is saved.
        var progress = new SyncProgress<BatchProgress>(p => { if (p.FileIndex == 0) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _batch.ProcessBatchAsync(files, "batch", "en", false, progress, cts.Token));

        Assert.Equal(BatchFileStatus.Error, files[0].Status);
        Assert.Equal(Loc.TransCancelled, files[0].ErrorMessage);
        Assert.Equal(BatchFileStatus.Pending, files[1].Status);
        Assert.Empty(await _library.GetAllMeetingsAsync());
    }
}
