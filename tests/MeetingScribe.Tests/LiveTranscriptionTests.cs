/*
 * Runs LiveTranscriptionService against a recorder double that plays a generated 16-second tone in
 * place of a microphone, with a tiny whisper model written into the model folder. Segments and
 * status texts are collected from events. After three segments the run is cancelled, and the test
 * checks their text, their start times 5 s apart, and the status sequence from starting to ended.
 */
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using NAudio.Wave;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>Live transcription fed by a recorder double that plays a WAV in place of the microphone.</summary>
public class LiveTranscriptionTests
{
    /// <summary>Plays a 16 kHz mono WAV through SamplesAvailable in 50 ms buffers, ten times real speed.</summary>
    private sealed class WavRecorder(string path) : IAudioRecorderService
    {
        /// <summary>
        /// Count of samples handed out so far. It is updated and read with Interlocked because the
        /// playback task and GetElapsed run on different threads.
        /// </summary>
        private long _played;
        public bool IsRecording { get; private set; }
        public bool IsPaused => false;
        public event Action<float>? AudioLevelChanged;
        public event Action<float[]>? SamplesAvailable;
        public IReadOnlyList<AudioDeviceInfo> GetInputDevices() => [];
        public void Pause() { }
        public void Resume() { }
        public string Stop() { IsRecording = false; return path; }
        public TimeSpan GetElapsed() => TimeSpan.FromSeconds(Interlocked.Read(ref _played) / 16000.0);
        public float GetPeakLevel() => 0;

        public void Start(int deviceIndex = -1)
        {
            IsRecording = true;
            _ = Task.Run(async () =>
            {
                using var reader = new WaveFileReader(path);
                var provider = reader.ToSampleProvider();
                var buffer = new float[800];
                int read;
                // The loop ends when the file runs out or Stop clears IsRecording. Each range
                // slice is a new array, so listeners can keep it while the buffer is refilled.
                while (IsRecording && (read = provider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    SamplesAvailable?.Invoke(buffer[..read]);
                    // The reported level is the buffer's largest absolute sample.
                    AudioLevelChanged?.Invoke(buffer[..read].Max(Math.Abs));
                    Interlocked.Add(ref _played, read);
                    await Task.Delay(5);
                }
            });
        }
    }

    [Fact]
    public async Task SegmentsArriveWithRisingTimesUntilCancelled()
    {
        var settings = new SettingsService();
        settings.Settings.DefaultModel = "tiny";
        // The tiny model decodes the same text in every window. The assert below expects it
        // without its leading space.
        TinyWhisperModel.WriteInto(settings);
        var whisper = new WhisperTranscriptionService(new GpuManagerService(), settings, new FFmpegSetupService());
        var live = new LiveTranscriptionService(settings, whisper, new GpuManagerService());
        var recorder = new WavRecorder(TestEnvironment.SineWav(TestEnvironment.NewFolder(), 16));
        var segments = new List<TranscriptionSegment>();
        var statuses = new List<string>();
        var threeSegments = new TaskCompletionSource();
        live.StatusChanged += statuses.Add;
        live.SegmentReceived += s => { segments.Add(s); if (segments.Count == 3) threeSegments.TrySetResult(); };
        using var cts = new CancellationTokenSource();

        recorder.Start();
        var run = live.StartAsync(recorder, "Auto", cts.Token);
        // Waits at most 60 s for the third segment, then cancels; the run must end within 30 s
        // after that.
        await threeSegments.Task.WaitAsync(TimeSpan.FromSeconds(60));
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        recorder.Stop();

        Assert.All(segments, s => Assert.Equal("um hello", s.Text));
        Assert.True(segments[0].Start < TimeSpan.FromSeconds(1));
        Assert.Equal(TimeSpan.FromSeconds(5), segments[1].Start - segments[0].Start);
        Assert.Equal(TimeSpan.FromSeconds(5), segments[2].Start - segments[1].Start);
        Assert.Equal([Loc.LiveStarting, Loc.LiveActive], statuses.Take(2));
        var prefix = string.Format(Loc.LiveActiveTime, "");
        // Between the first two statuses and the final ended text, every status is the active-time
        // text. Its fixed prefix is found by formatting that text with an empty time.
        Assert.All(statuses[2..^1], s => Assert.StartsWith(prefix, s));
        Assert.True(statuses.Count >= 5);
        Assert.Equal(Loc.LiveEnded, statuses[^1]);
    }
}
