/*
 * Turns a recording into labelled speaker turns with sherpa-onnx, then attaches those turns to
 * transcript segments. DownloadModelsAsync fetches the two ONNX models once into the per-user
 * application data folder, and DiarizeAsync refuses to run until both files exist. A run first
 * converts the input to 16 kHz mono 16-bit PCM with FFmpeg, unless it is already in that format.
 * It then loads the audio as floats, passes the pinned samples to the native engine on a worker
 * thread, and maps the engine's numeric speaker ids to lettered names. MergeSpeakersIntoSegments
 * then gives each transcript segment the speaker whose turn overlaps it most, plus a display
 * colour, and the speaker count and threshold are read from settings on every run.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using NAudio.Wave;
using SherpaOnnx;

namespace MeetingScribe.Services;

public sealed class DiarizationService : IDiarizationService
{
    /// <summary>
    /// Models live in the roaming application data folder, so every run for the same user shares
    /// them and they survive restarts.
    /// </summary>
    private static readonly string ModelsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MeetingScribe", "models");

    /// <summary>
    /// The archive unpacks into this folder name under ModelsDir; DownloadModelsAsync extracts into
    /// ModelsDir and then checks that the model path below exists.
    /// </summary>
    private static readonly string SegmentationModelDir = Path.Combine(ModelsDir, "sherpa-onnx-pyannote-segmentation-3-0");
    private static readonly string SegmentationModelPath = Path.Combine(SegmentationModelDir, "model.onnx");
    private static readonly string EmbeddingModelPath = Path.Combine(ModelsDir, "wespeaker_en_voxceleb_CAM++.onnx");

    private const string SegmentationUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-segmentation-models/sherpa-onnx-pyannote-segmentation-3-0.tar.bz2";
    private const string EmbeddingUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/wespeaker_en_voxceleb_CAM++.onnx";

    /// <summary>
    /// Fixed size estimates used only for progress percentages, since the real sizes are never read
    /// from the server. With 6 and 27, the segmentation download covers 0 to about 18 percent and
    /// the embedding download covers the rest.
    /// </summary>
    private const double SegmentationSizeMb = 6.0;
    private const double EmbeddingSizeMb = 27.0;

    private readonly ISettingsService _settingsService;

    public DiarizationService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public double TotalModelSizeMb => SegmentationSizeMb + EmbeddingSizeMb;
    /// <summary>
    /// Only file presence is checked, not size or content. The temp-then-move step in
    /// DownloadModelsAsync is what keeps a half-written embedding file off this path.
    /// </summary>
    public bool AreModelsDownloaded =>
        File.Exists(SegmentationModelPath) && File.Exists(EmbeddingModelPath);

    public async Task DownloadModelsAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(ModelsDir);
        Directory.CreateDirectory(SegmentationModelDir);
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromMinutes(10);

        // Each model is fetched only if it is missing, so a retry after a failure downloads just
        // what is still absent.
        if (!File.Exists(SegmentationModelPath))
        {
            AppLog.Write("[DIARIZATION] Downloading segmentation model...");
            var tmpFile = SegmentationModelPath + ".tmp.tar.bz2";
            // Progress is scaled against TotalModelSizeMb: 3 MB of the archive gives 3 / 33 * 100,
            // about 9 percent.
            await DownloadFileAsync(http, SegmentationUrl, tmpFile,
                mb => progress.Report(mb / TotalModelSizeMb * 100), cancellationToken);
            await ExtractTarBz2Async(tmpFile, ModelsDir, cancellationToken);
            // The archive is deleted before the existence check, and a failed delete is ignored.
            try { File.Delete(tmpFile); } catch { }
            // A successful tar run is not enough; the archive must have produced model.onnx at the
            // expected path, or the method throws.
            if (!File.Exists(SegmentationModelPath))
                throw new FileNotFoundException("Segmentation model not found after extraction", SegmentationModelPath);
            AppLog.Write("[DIARIZATION] Segmentation model ready.");
        }

        if (!File.Exists(EmbeddingModelPath))
        {
            AppLog.Write("[DIARIZATION] Downloading embedding model...");
            var tmpFile = EmbeddingModelPath + ".tmp";
            // The embedding progress starts where segmentation ended: 13.5 MB gives (6 + 13.5) /
            // 33 * 100, about 59 percent.
            await DownloadFileAsync(http, EmbeddingUrl, tmpFile,
                mb => progress.Report((SegmentationSizeMb + mb) / TotalModelSizeMb * 100), cancellationToken);
            // Writing to a .tmp name and then moving it over the final path means an interrupted
            // download never leaves a file at EmbeddingModelPath.
            File.Move(tmpFile, EmbeddingModelPath, true);
            AppLog.Write("[DIARIZATION] Embedding model ready.");
        }

        // Reported even when both models were already present and nothing was downloaded.
        progress.Report(100);
    }

    public void DeleteModels()
    {
        // Each deletion has its own try, so one locked or missing file does not stop the others;
        // errors are swallowed and nothing is reported. The recursive directory delete also
        // removes anything else the archive unpacked.
        try { if (File.Exists(SegmentationModelPath)) File.Delete(SegmentationModelPath); } catch { }
        try { if (File.Exists(EmbeddingModelPath)) File.Delete(EmbeddingModelPath); } catch { }
        try { if (Directory.Exists(SegmentationModelDir)) Directory.Delete(SegmentationModelDir, true); } catch { }
    }

    public async Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        string audioFilePath,
        IProgress<DiarizationProgress> progress,
        CancellationToken cancellationToken)
    {
        if (!AreModelsDownloaded)
            throw new InvalidOperationException(Loc.DiaModelsNotDownloaded);

        progress.Report(DiarizationProgress.Analyzing(0));
        var segSize = new FileInfo(SegmentationModelPath).Length;
        var embSize = new FileInfo(EmbeddingModelPath).Length;
        AppLog.Write($"[DIARIZATION] Models: segmentation={segSize / 1024}KB, embedding={embSize / 1024}KB");
        AppLog.Write($"[DIARIZATION] Starting: {audioFilePath}");

        var wavPath = await ConvertTo16kMonoWavAsync(audioFilePath, cancellationToken).ConfigureAwait(false);
        AppLog.Write($"[DIARIZATION] WAV ready: {wavPath}");

        // Loading runs on the thread pool because the whole file is read and converted in one
        // pass.
        var samples = await Task.Run(() => LoadWav16kMono(wavPath), cancellationToken).ConfigureAwait(false);
        AppLog.Write($"[DIARIZATION] Loaded {samples.Length} samples ({samples.Length / 16000.0:F1}s)");
        // At 16 kHz, 16000 samples is one second, so anything shorter returns an empty list before
        // any engine work.
        if (samples.Length < 16000)
        {
            AppLog.Write("[DIARIZATION] Audio too short for diarization");
            return Array.Empty<SpeakerSegment>();
        }

        // Thread count: half the logical cores, between 1 and 8
        var numThreads = Math.Min(8, Math.Max(1, Environment.ProcessorCount / 2));
        AppLog.Write($"[DIARIZATION] Using {numThreads} threads (CPU has {Environment.ProcessorCount} cores)");

        var settings = _settingsService.Settings;
        var numClusters = settings.DiarizationSpeakerCount;
        // Out-of-range settings are forced into 0.3 to 0.95, so 0.2 becomes 0.3 and 1.0 becomes
        // 0.95.
        var threshold = (float)Math.Clamp(settings.DiarizationThreshold, 0.3, 0.95);
        AppLog.Write($"[DIARIZATION] Config: SpeakerCount={numClusters} (0=auto), Threshold={threshold:F2}");

        // Single speaker selected — skip clustering and return one segment for the whole audio.
        if (numClusters == 1)
        {
            AppLog.Write("[DIARIZATION] Single speaker selected — skipping clustering");
            var dur = samples.Length / 16000.0;
            // Only a temporary conversion is removed. When the input was already a suitable WAV,
            // wavPath is the caller's own file and is kept.
            if (wavPath != audioFilePath)
                try { File.Delete(wavPath); } catch { }
            progress.Report(DiarizationProgress.Done(1));
            // The label uses letter A, the same first name the engine path below would assign.
            return
            [
                new SpeakerSegment
                {
                    StartSec = 0,
                    EndSec = dur,
                    Speaker = string.Format(Loc.DiaSpeakerName, 'A')
                }
            ];
        }

        var config = new OfflineSpeakerDiarizationConfig();
        config.Segmentation.Pyannote.Model = SegmentationModelPath;
        config.Segmentation.NumThreads = numThreads;
        config.Embedding.Model = EmbeddingModelPath;
        config.Embedding.NumThreads = numThreads;
        // A setting of 0, logged as auto, is passed as -1. Any positive count is passed through as
        // a fixed number of clusters.
        config.Clustering.NumClusters = numClusters > 0 ? numClusters : -1;
        config.Clustering.Threshold = threshold;
        config.MinDurationOn = 0.3f;
        config.MinDurationOff = 0.5f;

        // ProcessWithCallback lets the run stop when cancellation is requested.
        AppLog.Write("[DIARIZATION] Creating OfflineSpeakerDiarization engine...");
        // The sample array is pinned so the garbage collector cannot move it while native code
        // reads it. The outer finally frees the handle on every exit path.
        var gcHandle = GCHandle.Alloc(samples, GCHandleType.Pinned);
        AppLog.Write($"[DIARIZATION] Samples pinned at 0x{gcHandle.AddrOfPinnedObject():X}");
        OfflineSpeakerDiarizationSegment[]? segments = null;
        try
        {
            await Task.Run(() =>
            {
                // The engine is built inside the worker, so model loading also stays off the
                // caller's thread.
                var sd = new OfflineSpeakerDiarization(config);
                AppLog.Write($"[DIARIZATION] Engine created. SampleRate={sd.SampleRate}");
                AppLog.Write($"[DIARIZATION] Processing {samples.Length} samples...");
                // Returning 1 asks the engine to stop once cancellation is seen, and 0 lets it
                // continue; the processed and total counts are not used.
                OfflineSpeakerDiarizationProgressCallback progressCallback = (processed, total, _) =>
                    !cancellationToken.IsCancellationRequested ? 0 : 1;
                // A GCHandle on the delegate keeps it from being collected while native code may
                // still call it. The handle is released right after processing.
                var pin = GCHandle.Alloc(progressCallback);
                try
                {
                    segments = sd.ProcessWithCallback(samples, progressCallback, IntPtr.Zero);
                }
                finally
                {
                    pin.Free();
                }
                AppLog.Write($"[DIARIZATION] Process returned {segments?.Length ?? 0} segments");
            }, cancellationToken);
        }
        finally
        {
            gcHandle.Free();
            AppLog.Write("[DIARIZATION] Samples unpinned");
            // The samples are in memory, so a temporary conversion goes now, also when the run
            // was cancelled or the engine threw.
            if (wavPath != audioFilePath)
                try { File.Delete(wavPath); } catch { }
        }

        // A run stopped through the callback can still return normally with partial or no
        // segments. This check turns cancellation into an exception instead of a result.
        cancellationToken.ThrowIfCancellationRequested();

        if (segments is null || segments.Length == 0)
        {
            AppLog.Write("[DIARIZATION] No segments returned");
            progress.Report(DiarizationProgress.Done(0));
            return Array.Empty<SpeakerSegment>();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Engine ids get letters in order of first appearance, so ids 3, 0, 3, 1 become A, B, A,
        // C; the names come from the Loc format string.
        var speakerNames = new Dictionary<int, string>();
        var result = new List<SpeakerSegment>();
        foreach (var seg in segments)
        {
            if (!speakerNames.ContainsKey(seg.Speaker))
            {
                var letter = (char)('A' + speakerNames.Count);
                speakerNames[seg.Speaker] = string.Format(Loc.DiaSpeakerName, letter);
            }
            result.Add(new SpeakerSegment
            {
                StartSec = seg.Start,
                EndSec = seg.End,
                Speaker = speakerNames[seg.Speaker]
            });
        }

        AppLog.Write($"[DIARIZATION] Done: {result.Count} segments, {speakerNames.Count} speakers");
        foreach (var kvp in speakerNames)
            AppLog.Write($"[DIARIZATION]   Speaker {kvp.Key} => {kvp.Value}");
        if (result.Count > 0)
        {
            AppLog.Write($"[DIARIZATION] First: {result[0].StartSec:F2}-{result[0].EndSec:F2} {result[0].Speaker}");
            AppLog.Write($"[DIARIZATION] Last:  {result[^1].StartSec:F2}-{result[^1].EndSec:F2} {result[^1].Speaker}");
        }
        // Done carries the number of distinct speakers found, not the segment count.
        progress.Report(DiarizationProgress.Done(speakerNames.Count));
        return result;
    }

    public void MergeSpeakersIntoSegments(IList<TranscriptionSegment> segments, IReadOnlyList<SpeakerSegment> speakers)
    {
        // With no speaker turns, the transcript is left untouched.
        if (speakers.Count == 0) return;
        // Colour index follows the order of first appearance in the speaker list, so within one
        // call the same name always gets the same colour.
        var speakerNames = speakers.Select(s => s.Speaker).Distinct().ToList();
        foreach (var seg in segments)
        {
            var segStart = seg.Start.TotalSeconds;
            var segEnd = seg.End.TotalSeconds;
            string? bestSpeaker = null;
            var bestOverlap = 0.0;
            foreach (var spk in speakers)
            {
                // Overlap is the length of the intersection, clamped at zero. A transcript segment
                // at 10 to 14 s overlaps a turn at 9 to 11 s by 1 s and a turn at 11 to 15 s by 3
                // s, so the second turn wins.
                var overlap = Math.Max(0, Math.Min(segEnd, spk.EndSec) - Math.Max(segStart, spk.StartSec));
                // The strict comparison keeps the earlier turn on a tie. A segment that touches no
                // turn keeps its existing speaker and colour.
                if (overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    bestSpeaker = spk.Speaker;
                }
            }
            if (bestSpeaker is not null)
            {
                seg.Speaker = bestSpeaker;
                var idx = speakerNames.IndexOf(bestSpeaker);
                // Colours wrap after eight speakers, so the ninth speaker (index 8) reuses the
                // first colour.
                seg.SpeakerColor = SpeakerColors[Math.Abs(idx) % SpeakerColors.Length];
            }
        }
        AppLog.Write($"[DIARIZATION] Merged speakers into {segments.Count} transcript segments");
    }

    private static readonly string[] SpeakerColors =
    [
        "#4FC3F7", "#81C784", "#FFB74D", "#E57373",
        "#BA68C8", "#4DB6AC", "#FFD54F", "#F06292"
    ];

    private static async Task<string> ConvertTo16kMonoWavAsync(string inputPath, CancellationToken ct)
    {
        // A WAV that already is 16 kHz mono 16-bit PCM is used as-is. If it cannot be read or has
        // another format, it goes through the FFmpeg conversion.
        if (inputPath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var testReader = new WaveFileReader(inputPath);
                if (testReader.WaveFormat.SampleRate == 16000 && testReader.WaveFormat.Channels == 1
                    && testReader.WaveFormat.Encoding == WaveFormatEncoding.Pcm && testReader.WaveFormat.BitsPerSample == 16)
                {
                AppLog.Write("[DIARIZATION] Input is already 16kHz mono WAV");
                return inputPath;
            }
            }
            catch { }
        }

        var tempWav = Path.Combine(Path.GetTempPath(), $"meetingscribe_dia_{Guid.NewGuid():N}.wav");
        AppLog.Write($"[DIARIZATION] Converting to 16kHz WAV: {inputPath} -> {tempWav}");

        var psi = new ProcessStartInfo
        {
            FileName = "ffmpeg",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // Arguments go through ArgumentList, so paths with spaces reach FFmpeg as single
        // arguments. -ac 1 and -ar 16000 give mono 16 kHz, pcm_s16le gives 16-bit samples, and -y
        // allows overwriting.
        foreach (var arg in new[] { "-i", inputPath, "-acodec", "pcm_s16le", "-ac", "1", "-ar", "16000", "-y", tempWav })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg not found");
        // Stderr is drained while FFmpeg runs, so a full pipe cannot stall the process, and the
        // text is ready for the error message.
        var stderrTask = process.StandardError.ReadToEndAsync(ct);
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled conversion stops FFmpeg and removes its partial output.
            try { process.Kill(true); process.WaitForExit(); } catch { }
            try { File.Delete(tempWav); } catch { }
            throw;
        }
        // Only the exit code decides failure; the captured stderr is logged and carried in the
        // exception.
        if (process.ExitCode != 0)
        {
            var stderr = await stderrTask.ConfigureAwait(false);
            AppLog.Write($"[DIARIZATION] FFmpeg error: {stderr}");
            throw new InvalidOperationException($"FFmpeg conversion failed: {stderr}");
        }

        return tempWav;
    }

    private static float[] LoadWav16kMono(string wavPath)
    {
        using var reader = new WaveFileReader(wavPath);
        if (reader.WaveFormat.SampleRate != 16000 || reader.WaveFormat.Channels != 1)
            throw new InvalidOperationException($"WAV must be 16kHz mono, got {reader.WaveFormat.SampleRate}Hz {reader.WaveFormat.Channels}ch");

        // The byte buffer holds the whole data chunk, and the loop below reads it as 16-bit
        // little-endian samples, two bytes each.
        var samples = new float[reader.Length / (reader.WaveFormat.BitsPerSample / 8)];
        var buffer = new byte[reader.Length];
        var read = reader.Read(buffer, 0, buffer.Length);
        var sampleCount = read / 2;
        for (var i = 0; i < sampleCount; i++)
        {
            var sample = BitConverter.ToInt16(buffer, i * 2);
            // Dividing by 32768 maps -32768 to -1.0 and 16384 to 0.5, giving values in the range
            // -1 up to just under 1.
            samples[i] = sample / 32768f;
        }
        // Trimming to the samples actually read drops any unused tail if Read returned fewer
        // bytes; the range produces a new array.
        return samples[..sampleCount];
    }

    private static async Task DownloadFileAsync(HttpClient http, string url, string destPath, Action<double> onMbDownloaded, CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk in
        // 80 KB chunks instead of being buffered in memory.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);
        var buffer = new byte[81920];
        var totalRead = 0L;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            totalRead += read;
            // The callback receives cumulative megabytes after every chunk, not the size of that
            // chunk.
            onMbDownloaded(totalRead / (1024.0 * 1024.0));
        }
    }

    /// <summary>
    /// Runs the system tar with -xjf to unpack a bzip2 archive into destDir. The wait honours
    /// cancellation, and a nonzero exit code becomes an exception carrying tar's error output.
    /// </summary>
    private static async Task ExtractTarBz2Async(string archivePath, string destDir, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "tar",
            Arguments = $"-xjf \"{archivePath}\" -C \"{destDir}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start tar extraction");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            var stderr = await process.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException($"tar extraction failed: {stderr}");
        }
    }
}
