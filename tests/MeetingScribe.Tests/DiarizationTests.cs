/*
 * Runs DiarizationService on an 8-second recording built by ffmpeg and checks the speaker turns it
 * returns, the final progress text, the refusal when models are absent, and how turns are mapped
 * onto transcript lines. Every instance writes both model files into the shared models folder
 * before its test runs, so each test starts with models present. The Diarization collection keeps
 * these tests from running in parallel while MissingModelsAreRefused deletes those files.
 */
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>Speaker diarization through DiarizationService, with placeholder model files.</summary>
[Collection("Diarization")]
public class DiarizationTests
{
    private static readonly string ModelsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeetingScribe", "models");

    /// <summary>
    /// Each test instance gets its own SettingsService, so the speaker count set in
    /// OneSpeakerGivesOneSegment is never saved and does not reach other tests.
    /// </summary>
    private readonly SettingsService _settings = new();
    private readonly DiarizationService _service;

    public DiarizationTests()
    {
        _service = new DiarizationService(_settings);
        var segmentation = Directory.CreateDirectory(Path.Combine(ModelsDir, "sherpa-onnx-pyannote-segmentation-3-0"));
        File.WriteAllText(Path.Combine(segmentation.FullName, "model.onnx"), "placeholder");
        File.WriteAllText(Path.Combine(ModelsDir, "wespeaker_en_voxceleb_CAM++.onnx"), "placeholder");
    }

    /// <summary>8 s: a low voice, a pause, a high voice, a pause, the low voice again.</summary>
    private static string TwoVoices(string codec = "pcm_s16le")
    {
        // Each voice is a base tone plus its octave. The expression plays low from 0 to 2 s,
        // silence to 3 s, high to 5 s, silence to 6 s, then low to 8 s, at 16 kHz mono.
        const string low = "0.3*sin(2*PI*120*t)+0.2*sin(2*PI*240*t)", high = "0.3*sin(2*PI*260*t)+0.2*sin(2*PI*520*t)";
        var path = Path.Combine(TestEnvironment.NewFolder(), "two_voices.wav");
        TestEnvironment.Ffmpeg($"-f lavfi -i \"aevalsrc='if(lt(t,2),{low},if(lt(t,3),0,if(lt(t,5),{high},if(lt(t,6),0,{low}))))':s=16000:d=8\" -ac 1 -c:a {codec} \"{path}\"");
        return path;
    }

    [Fact]
    public async Task TwoVoicesGiveTwoSpeakersInOrderOfAppearance()
    {
        var reports = new List<DiarizationProgress>();

        // reports gathers every progress report, and its last entry is checked against the
        // speakers-found text for two speakers.
        var turns = await _service.DiarizeAsync(TwoVoices(), new SyncProgress<DiarizationProgress>(reports.Add), CancellationToken.None);

        Assert.Equal(3, turns.Count);
        Assert.Equal(turns[0].Speaker, turns[2].Speaker);
        Assert.NotEqual(turns[0].Speaker, turns[1].Speaker);
        // The middle turn is the high voice, which starts at 3 s; the range allows half a second
        // either way.
        Assert.InRange(turns[1].StartSec, 2.5, 3.5);
        Assert.Equal(string.Format(Loc.DiaSpeakersFound, 2), reports[^1].StatusText);
    }

    [Theory]
    [InlineData("pcm_s16le")]
    [InlineData("pcm_f32le")]
    public async Task OneSpeakerGivesOneSegment(string codec)
    {
        // With the count forced to one, the test expects a single turn running to the end of the 8
        // s file.
        _settings.Settings.DiarizationSpeakerCount = 1;

        var turns = await _service.DiarizeAsync(TwoVoices(codec), new SyncProgress<DiarizationProgress>(_ => { }), CancellationToken.None);

        Assert.Single(turns);
        Assert.InRange(turns[0].EndSec, 7.5, 8.5);
    }

    [Fact]
    public async Task MissingModelsAreRefused()
    {
        _service.DeleteModels();

        Assert.False(_service.AreModelsDownloaded);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.DiarizeAsync(TwoVoices(), new SyncProgress<DiarizationProgress>(_ => { }), CancellationToken.None));
        Assert.Equal(Loc.DiaModelsNotDownloaded, ex.Message);
    }

    [Fact]
    public void EachLineGetsTheSpeakerItOverlapsLongest()
    {
        var lines = new List<TranscriptionSegment>
        {
            new() { Start = TimeSpan.FromSeconds(0), End = TimeSpan.FromSeconds(4), Text = "a" },
            new() { Start = TimeSpan.FromSeconds(4), End = TimeSpan.FromSeconds(9), Text = "b" },
            new() { Start = TimeSpan.FromSeconds(20), End = TimeSpan.FromSeconds(21), Text = "c" },
        };
        var turns = new List<SpeakerSegment>
        {
            new() { StartSec = 0, EndSec = 5, Speaker = "Speaker A" },
            new() { StartSec = 5, EndSec = 10, Speaker = "Speaker B" },
        };

        // Worked case: line a (0–4 s) overlaps A for 4 s and B for none, so it gets A. Line b (4–9
        // s) overlaps A for 1 s and B for 4 s, so it gets B. Line c (20–21 s) overlaps no turn and
        // keeps a null speaker.
        _service.MergeSpeakersIntoSegments(lines, turns);

        Assert.Equal(["Speaker A", "Speaker B", null], lines.Select(l => l.Speaker));
        Assert.NotEqual(lines[0].SpeakerColor, lines[1].SpeakerColor);
    }
}
