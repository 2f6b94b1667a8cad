using System.Threading.Channels;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using Whisper.net;

namespace MeetingScribe.Services;

/// <summary>
/// Transcribes the recorder's audio in chunks of a few seconds with the default Whisper model while
/// recording; the full file is transcribed again after the recording stops.
/// </summary>
public sealed class LiveTranscriptionService : ILiveTranscriptionService
{
    private const int SampleRate = 16000;
    private const int ChunkSamples = SampleRate * 5;

    private readonly ISettingsService _settingsService;
    private readonly ITranscriptionService _transcriptionService;
    private readonly IGpuManagerService _gpuManager;

    public event Action<TranscriptionSegment>? SegmentReceived;
    public event Action<string>? StatusChanged;

    public LiveTranscriptionService(ISettingsService settingsService, ITranscriptionService transcriptionService, IGpuManagerService gpuManager)
    {
        _settingsService = settingsService;
        _transcriptionService = transcriptionService;
        _gpuManager = gpuManager;
    }

    public async Task StartAsync(IAudioRecorderService recorder, string language, CancellationToken cancellationToken)
    {
        StatusChanged?.Invoke(Loc.LiveStarting);

        // Audio is collected from the start, so the model load does not lose the first seconds.
        var buffers = Channel.CreateUnbounded<float[]>();
        void OnSamples(float[] samples) => buffers.Writer.TryWrite(samples);
        var chunkStart = recorder.GetElapsed();
        recorder.SamplesAvailable += OnSamples;
        try
        {
            var modelName = _settingsService.Settings.DefaultModel ?? string.Empty;
            if (!_transcriptionService.IsModelDownloaded(modelName))
            {
                StatusChanged?.Invoke(string.Format(Loc.LiveDownloadingModel, modelName));
                await _transcriptionService.DownloadModelAsync(modelName, null, cancellationToken);
            }

            var modelPath = Path.Combine(_settingsService.GetModelDirectory(), $"ggml-{modelName}.bin");
            var useGpu = _settingsService.Settings.UseGpu && _gpuManager.IsCudaAvailable();
            // As in WhisperTranscriptionService, an MSIX package runs on the CPU.
            try { if (Windows.ApplicationModel.Package.Current != null) useGpu = false; } catch { }
            AppLog.Write($"[LIVE] Loading model: {modelPath} (UseGpu={useGpu})");
            using var factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = useGpu });
            var builder = factory.CreateBuilder();
            if (!string.IsNullOrEmpty(language) && !language.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                builder.WithLanguage(language);
            else
                builder.WithLanguageDetection();
            // A cancel can stop the loop mid-chunk; DisposeAsync waits for Whisper to finish it.
            await using var processor = builder.Build();

            StatusChanged?.Invoke(Loc.LiveActive);

            var pending = new List<float>();
            while (true)
            {
                pending.AddRange(await buffers.Reader.ReadAsync(cancellationToken));
                while (pending.Count >= ChunkSamples)
                {
                    var chunk = pending.GetRange(0, ChunkSamples).ToArray();
                    pending.RemoveRange(0, ChunkSamples);
                    await foreach (var segment in processor.ProcessAsync(chunk, cancellationToken))
                    {
                        var text = segment.Text.Trim();
                        if (text.Length == 0) continue;
                        SegmentReceived?.Invoke(new TranscriptionSegment
                        {
                            Start = chunkStart + segment.Start,
                            End = chunkStart + segment.End,
                            Text = text,
                        });
                    }
                    chunkStart += TimeSpan.FromSeconds((double)ChunkSamples / SampleRate);
                    StatusChanged?.Invoke(string.Format(Loc.LiveActiveTime, recorder.GetElapsed().ToString(@"hh\:mm\:ss")));
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            StatusChanged?.Invoke(Loc.LiveEnded);
        }
        finally
        {
            recorder.SamplesAvailable -= OnSamples;
        }
    }
}
