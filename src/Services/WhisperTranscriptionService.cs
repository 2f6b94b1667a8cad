/*
 * Turns an audio or video file into timed text segments with a local Whisper model, and downloads,
 * lists and deletes the model files kept in the settings' model directory. TranscribeAsync first
 * makes sure the model file exists. It then converts any input that is not already 16 kHz mono
 * 16-bit PCM WAV into a temporary WAV through ffmpeg. Next it builds a processor whose GPU use
 * depends on the settings and CUDA detection, and streams segments, dropping blanks and repeat
 * runs. It can also strip filler words. The processor is held in a field only while a call runs,
 * and the finally block clears it and deletes the temporary WAV.
 */
using System.Diagnostics;
using System.Net.Http;
using FFMpegCore;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using NAudio.Wave;
using Whisper.net;
using Whisper.net.Ggml;
using Path = System.IO.Path;

namespace MeetingScribe.Services;

/// <summary>
/// Transcription service using Whisper.net (offline, no API keys needed).
/// Uses CUDA for GPU acceleration when available.
/// </summary>
public sealed partial class WhisperTranscriptionService : ITranscriptionService
{
    private readonly IGpuManagerService _gpuManager;
    private readonly ISettingsService _settingsService;
    private readonly IFFmpegSetupService _ffmpegSetup;
    /// <summary>
    /// Holds the live processor while TranscribeAsync runs and is cleared afterwards; the using
    /// declaration in TranscribeAsync, not this field, disposes it.
    /// </summary>
    private WhisperProcessor? _currentProcessor;

    private static readonly string[] FillerWords =
        ["äh", "ähm", "mhm", "hm", "er", "erm", "uhm", "uh", "um"];

    // Audio formats that Whisper can read natively (16kHz mono WAV via NAudio fallback).
    // Everything else — including video (.mp4, .webm) — must go through ffmpeg first.
    private static readonly HashSet<string> WavExtensions = new(StringComparer.OrdinalIgnoreCase) { ".wav" };

    public WhisperTranscriptionService(IGpuManagerService gpuManager, ISettingsService settingsService, IFFmpegSetupService ffmpegSetup)
    {
        _gpuManager = gpuManager;
        _settingsService = settingsService;
        _ffmpegSetup = ffmpegSetup;
    }

    public async Task<TranscriptionResult> TranscribeAsync(
        string filePath,
        string modelName,
        string language,
        bool removeFillerWords,
        IProgress<TranscriptionProgress> progress,
        CancellationToken cancellationToken)
    {
        // Ensure model is downloaded
        if (!IsModelDownloaded(modelName))
        {
            progress.Report(TranscriptionProgress.Loading(modelName));
            // Download progress goes to a sink that discards it, so the caller only sees the
            // Loading status while a missing model is fetched.
            await DownloadModelAsync(modelName, new Progress<double>(), cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Whisper only reads 16kHz mono WAV (via NAudio). Video recordings (.mp4/.mkv/.webm)
        // and other containers must be demuxed + audio-decoded via ffmpeg before handing the
        // file to Whisper — otherwise the WAV reader chokes on the container bytes.
        string? tempWavPath = null;
        var inputPath = filePath;
        var converted = false;
        // A ".wav" file is passed through as is only when it already is 16 kHz mono 16-bit PCM;
        // any other WAV is converted like the other containers.
        if (!WavExtensions.Contains(Path.GetExtension(filePath)) || !IsWhisperReadyWav(filePath))
        {
            // Check ffmpeg availability first — fail fast if missing.
            if (!await _ffmpegSetup.IsFFmpegAvailableAsync())
            {
                // Thrown before any temp path is chosen, so there is nothing to clean up yet.
                throw new TranscriptionException(Loc.AudioConverterMissing);
            }

            progress.Report(new TranscriptionProgress
            {
                Percentage = 2,
                StatusText = Loc.AudioConverting,
            });

            // The GUID makes each run's temp file unique; from here on inputPath names the file
            // the conversion will create rather than the caller's file.
            tempWavPath = Path.Combine(Path.GetTempPath(), $"meetingscribe_{Guid.NewGuid():N}.wav");
            inputPath = tempWavPath;
            // Set before conversion starts so the finally block can still delete a partly written
            // file; the conversion itself runs inside the try below.
            converted = true;
        }

        try
        {
            if (converted)
                await ConvertToWavAsync(filePath, inputPath, cancellationToken);
            // Checked again after conversion, which can take long, before the model is loaded.
            cancellationToken.ThrowIfCancellationRequested();

            progress.Report(TranscriptionProgress.Loading(modelName));

            var modelPath = GetModelPath(modelName);
            // GPU use needs both the user setting and detected CUDA; if either is false, Whisper
            // runs on the CPU.
            var useGpu = _settingsService.Settings.UseGpu && _gpuManager.IsCudaAvailable();
            AppLog.Write($"[WHISPER] Loading model: {modelPath}");
            AppLog.Write($"[WHISPER] UseGpu={useGpu}, GpuInfo.IsAvailable={_gpuManager.GpuInfo.IsAvailable}, GpuName={_gpuManager.GpuInfo.Name}");
            AppLog.Write($"[WHISPER] Model exists: {File.Exists(modelPath)}");

            // Inside an MSIX package, fall back to CPU.
            var isMsix = false;
            // Any exception from the package query counts as running outside a package, which
            // leaves GPU use as decided above.
            try { isMsix = Windows.ApplicationModel.Package.Current != null; } catch { }
            if (isMsix) useGpu = false;

            // Create factory and processor (disposed after transcription)
            AppLog.Write($"[WHISPER] Creating WhisperFactory (UseGpu={useGpu}, MSIX={isMsix})...");
            // Using declarations dispose in reverse order, so the input stream and processor are
            // released before this factory that loaded the model file.
            using var factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = useGpu });
            AppLog.Write($"[WHISPER] WhisperFactory created OK (UseGpu={useGpu})");
            // The segment handler does nothing; segments are consumed from ProcessAsync in the
            // loop below instead.
            var builder = factory.CreateBuilder()
                .WithSegmentEventHandler(_ => { });
            AppLog.Write("[WHISPER] Processor builder created, starting transcription...");

            // Null, empty or "Auto" in any casing selects automatic language detection; any other
            // value is passed to Whisper as the language.
            if (!string.IsNullOrEmpty(language) && !language.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                builder.WithLanguage(language);
            else
                builder.WithLanguageDetection();

            using var processor = builder.Build();
            _currentProcessor = processor;

            // Log loaded native DLLs to verify whisper.dll is loaded
            try
            {
                // Diagnostics only: lists native modules whose names mention whisper, ggml or CUDA
                // libraries, and any failure while enumerating modules is ignored.
                using var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                foreach (System.Diagnostics.ProcessModule m in currentProcess.Modules)
                {
                    var name = m.ModuleName.ToLowerInvariant();
                    if (name.Contains("whisper") || name.Contains("ggml") || name.Contains("cuda") || name.Contains("cublas"))
                        AppLog.Write($"[WHISPER] Loaded DLL: {m.FileName} ({m.ModuleMemorySize / 1024}KB)");
                }
            }
            catch { }

            progress.Report(TranscriptionProgress.Transcribing(5));

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            using var inputStream = File.OpenRead(inputPath);
            AppLog.Write($"[WHISPER] Audio file size: {inputStream.Length / 1024}KB, starting ProcessAsync...");
            // Audio duration for the progress estimate
            double audioDurationSeconds = 0;
            // Duration comes from the WAV header; if it can't be read, it stays 0 and progress
            // falls back to counting segments.
            try
            {
                using var reader = new WaveFileReader(inputPath);
                audioDurationSeconds = reader.TotalTime.TotalSeconds;
            }
            catch { }
            AppLog.Write($"[WHISPER] Audio duration: {audioDurationSeconds:F1}s");

            var segments = new List<TranscriptionSegment>();
            // segIdx counts every segment Whisper yields, blank and skipped ones included, while
            // lastText and repeatCount track runs of identical text.
            var segIdx = 0;
            var lastText = "";
            var repeatCount = 0;

            try
            {
                await foreach (var segment in processor.ProcessAsync(inputStream, cancellationToken))
                {
                    segIdx++;
                    if (segIdx == 1)
                    {
                        // Log-only heuristic: a first segment arriving after 30 seconds is
                        // labelled as probably CPU speed, but nothing about the run changes.
                        AppLog.Write($"[WHISPER] First segment after {stopwatch.Elapsed.TotalSeconds:F1}s — GPU is {(stopwatch.Elapsed.TotalSeconds < 30 ? "WORKING" : "probably NOT working (too slow)")}");
                    }

                    var text = segment.Text.Trim();
                    // Blank segments are skipped without touching lastText, so identical texts on
                    // either side of a blank still count as repeats.
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    // Skip repeated identical segments (Whisper hallucination loops)
                    if (text == lastText)
                    {
                        repeatCount++;
                        // Of a run of identical texts the first two are kept: the first sets
                        // lastText, the second raises repeatCount to 1, the third reaches 2 and is
                        // skipped, as is every later copy until the text changes.
                        if (repeatCount >= 2)
                        {
                            AppLog.Write($"[WHISPER] Skipping hallucinated repeat #{repeatCount} at {segment.Start}: \"{text.Substring(0, Math.Min(50, text.Length))}\"");
                            continue;
                        }
                    }
                    else
                    {
                        repeatCount = 0;
                        lastText = text;
                    }

                    segments.Add(new TranscriptionSegment
                    {
                        Start = segment.Start,
                        End = segment.End,
                        Text = text
                    });

                    // Progress
                    var percent = audioDurationSeconds > 0
                        ? (int)Math.Min(95, 5 + (90.0 * segment.End.TotalSeconds / audioDurationSeconds))
                        : Math.Min(90, 5 + segIdx / 2);

                    // Transcription spans 5 to 95 percent. With a 600 s file, a segment ending at
                    // 300 s gives 5 + 90 × 0.5 = 50. Without a duration it is 5 + segIdx / 2 in
                    // integer steps, capped at 90, so the 20th segment gives 15.
                    progress.Report(TranscriptionProgress.Transcribing(percent));
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) &&
                ex.Message.Contains("encode", StringComparison.OrdinalIgnoreCase))
            {
                // Only non-cancellation errors whose message mentions "encode" are wrapped in a
                // localized TranscriptionException; all other errors, cancellation included,
                // propagate unchanged.
                throw new TranscriptionException(Loc.WhisperEncodeFailed, ex);
            }

            // Stops before post-processing if cancellation was requested after the last segment
            // arrived.
            cancellationToken.ThrowIfCancellationRequested();

            // Post-processing
            progress.Report(TranscriptionProgress.PostProcessing());

            if (removeFillerWords)
            {
                // Each segment is rebuilt with fillers removed, and segments left blank are
                // dropped, so the full text and Duration reflect only the remaining text.
                segments = segments
                    .Select(s => new TranscriptionSegment
                    {
                        Start = s.Start,
                        End = s.End,
                        Text = RemoveFillers(s.Text),
                        Speaker = s.Speaker
                    })
                    .Where(s => !string.IsNullOrWhiteSpace(s.Text))
                    .ToList();
            }

            // Segment texts are joined with single spaces; with no segments the full text is
            // empty.
            var finalText = string.Join(" ", segments.Select(s => s.Text));

            progress.Report(TranscriptionProgress.Done());

            // DetectedLanguage is the language argument as passed, or "auto" when it is null, and
            // the probability is fixed at 0. Duration is the end of the last kept segment, or
            // zero.
            return new TranscriptionResult
            {
                FullText = finalText,
                Segments = segments,
                DetectedLanguage = language ?? "auto",
                LanguageProbability = 0.0,
                Duration = segments.Count > 0 ? segments[^1].End : TimeSpan.Zero,
                ModelName = modelName,
                TranscribedAt = DateTimeOffset.Now,
            };
        }
        finally
        {
            // Runs whether the call succeeds, throws or is cancelled, including when conversion
            // failed partway.
            _currentProcessor = null;

            // Clean up the temporary WAV file created for non-WAV sources
            // (MP4/MKV/WebM input from a meeting recording).
            if (converted && File.Exists(tempWavPath))
            {
                // Deletion errors are swallowed so they cannot replace the returned result or the
                // exception already in flight.
                try { File.Delete(tempWavPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Runs the file existence checks on a thread-pool thread and sets IsDownloaded on the entries
    /// of a new list built from AllModels.
    /// </summary>
    public async Task<IReadOnlyList<WhisperModelInfo>> GetAvailableModelsAsync()
    {
        return await Task.Run(() =>
        {
            var models = WhisperModelInfo.AllModels.ToList();

            // Check which models are already downloaded
            foreach (var model in models)
            {
                model.IsDownloaded = IsModelDownloaded(model.Name);
            }

            return models;
        });
    }

    public async Task DownloadModelAsync(string modelName, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // Unknown names fall back to the Base model type, but the file is still saved under the
        // requested name, so it is then found under that name.
        var modelType = ParseModelType(modelName);
        var modelDirectory = _settingsService.GetModelDirectory();
        var modelPath = Path.Combine(modelDirectory, $"ggml-{modelName}.bin");

        // An existing file counts as complete; its size and content are not checked.
        if (File.Exists(modelPath))
            return;

        // Download to temp file first, then move — prevents partial downloads
        var tempPath = modelPath + ".tmp";

        try
        {
            using var httpClient = new HttpClient();
            var downloader = new WhisperGgmlDownloader(httpClient);

            using var modelStream = await downloader.GetGgmlModelAsync(
                modelType, cancellationToken: cancellationToken);

            using var fileStream = File.Create(tempPath);
            // Copies in 81920-byte chunks and reports the cumulative total in megabytes, not a
            // fraction: after 3,145,728 bytes it reports 3.0.
            var buffer = new byte[81920];
            long totalRead = 0;

            int bytesRead;
            while ((bytesRead = await modelStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalRead += bytesRead;
                // Report downloaded megabytes
                progress.Report(totalRead / 1_048_576.0);
            }

            // Move temp to final path. Close stream first!
            fileStream.Close();
            // The stream is closed first because the handle File.Create keeps open would block the
            // rename; overwrite replaces a file that appeared at the final path meanwhile.
            File.Move(tempPath, modelPath, overwrite: true);
        }
        catch
        {
            // Clean up partial download
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            // Rethrows after cleanup, so cancellation and network errors still reach the caller.
            throw;
        }
    }

    /// <summary>
    /// Only existence is checked, so a file with any content counts as a downloaded model.
    /// </summary>
    public bool IsModelDownloaded(string modelName)
    {
        var path = GetModelPath(modelName);
        return File.Exists(path);
    }

    /// <summary>
    /// A missing file is ignored rather than reported.
    /// </summary>
    public void DeleteModel(string modelName)
    {
        var path = GetModelPath(modelName);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Only drops the reference; the processor itself is disposed by TranscribeAsync.
    /// </summary>
    public void Dispose()
    {
        _currentProcessor = null;
    }

    /// <summary>
    /// Models live as ggml-&lt;name&gt;.bin in the settings' model directory, so "base" maps to
    /// ggml-base.bin.
    /// </summary>
    private string GetModelPath(string modelName)
    {
        return Path.Combine(_settingsService.GetModelDirectory(), $"ggml-{modelName}.bin");
    }

    /// <summary>
    /// Any read error, such as a missing or non-WAV file, returns false, which sends the file
    /// through ffmpeg conversion.
    /// </summary>
    private static bool IsWhisperReadyWav(string path)
    {
        try
        {
            using var reader = new WaveFileReader(path);
            var format = reader.WaveFormat;
            return format.Encoding == WaveFormatEncoding.Pcm && format.SampleRate == 16000 && format.Channels == 1 && format.BitsPerSample == 16;
        }
        catch { return false; }
    }

    /// <summary>
    /// Converts any input file to a 16kHz mono 16-bit WAV using ffmpeg (via FFMpegCore).
    /// Used when the source is not a WAV file (e.g. a video container such as MP4/MKV/WebM) or a
    /// WAV in another format.
    /// </summary>
    private static async Task ConvertToWavAsync(string inputPath, string outputPath, CancellationToken ct)
    {
        // "-ac 1" gives one channel and "-sample_fmt s16" gives 16-bit samples, matching what
        // IsWhisperReadyWav accepts. The token stops the ffmpeg run on cancellation.
        await FFMpegArguments
            .FromFileInput(inputPath)
            .OutputToFile(outputPath, overwrite: true, options => options
                .WithAudioSamplingRate(16000)
                .WithCustomArgument("-ac 1")
                .WithCustomArgument("-sample_fmt s16")
                .ForceFormat("wav"))
            .CancellableThrough(ct)
            .ProcessAsynchronously();
    }

    private static GgmlType ParseModelType(string modelName)
    {
        var model = WhisperModelInfo.AllModels
            .FirstOrDefault(m => m.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase));
        return model?.ModelType ?? GgmlType.Base;
    }

    /// <summary>
    /// "um so we agree" becomes " so we agree" after the filler pass and "so we agree" after
    /// trimming; word boundaries keep "summer" intact.
    /// </summary>
    private static string RemoveFillers(string text)
    {
        var result = FillerRegex().Replace(text, "");
        // Clean up double spaces from filler removal
        return MultiSpaceRegex().Replace(result, " ").Trim();
    }

    /// <summary>
    /// Matches whole words only, in any case, so "Um" and "UM" are removed as well.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(äh|ähm|mhm|hm|er|erm|uhm|uh|um)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex FillerRegex();

    /// <summary>
    /// Collapses any run of two or more whitespace characters, newlines included, into a single
    /// space.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\s{2,}")]
    private static partial System.Text.RegularExpressions.Regex MultiSpaceRegex();
}
