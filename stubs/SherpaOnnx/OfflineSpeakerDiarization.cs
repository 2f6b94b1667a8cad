// Stand-in for the sherpa-onnx package's offline speaker diarization API (the package and its ONNX
// models cannot be had here). Only the members MeetingScribe's DiarizationService calls, written from
// those calls. It is not the real engine: it refuses missing model files, finds voiced regions by frame
// energy, describes pieces of them by pitch (autocorrelation) and clusters the pitches.
namespace SherpaOnnx;

public sealed class PyannoteModelConfig
{
    public string Model { get; set; } = "";
}

public sealed class SegmentationModelConfig
{
    public PyannoteModelConfig Pyannote { get; set; } = new();
    public int NumThreads { get; set; } = 1;
}

public sealed class EmbeddingModelConfig
{
    public string Model { get; set; } = "";
    public int NumThreads { get; set; } = 1;
}

public sealed class ClusteringConfig
{
    /// <summary>Speakers to find; -1 (or 0) lets Threshold decide.</summary>
    public int NumClusters { get; set; } = -1;
    /// <summary>Largest distance at which two clusters still merge: higher gives fewer speakers.</summary>
    public float Threshold { get; set; } = 0.5f;
}

public sealed class OfflineSpeakerDiarizationConfig
{
    public SegmentationModelConfig Segmentation { get; set; } = new();
    public EmbeddingModelConfig Embedding { get; set; } = new();
    public ClusteringConfig Clustering { get; set; } = new();
    public float MinDurationOn { get; set; } = 0.3f;
    public float MinDurationOff { get; set; } = 0.5f;
}

public sealed class OfflineSpeakerDiarizationSegment
{
    public float Start { get; init; }
    public float End { get; init; }
    public int Speaker { get; init; }
}

/// <summary>Called after each processed chunk; a non-zero return stops the run.</summary>
public delegate int OfflineSpeakerDiarizationProgressCallback(int numProcessedChunks, int numTotalChunks, IntPtr arg);

public sealed class OfflineSpeakerDiarization
{
    private const int Rate = 16000;
    private const int Frame = Rate * 30 / 1000;   // 30 ms energy frames
    private const float MaxPiece = 2f;            // seconds; longer regions are described in pieces
    private readonly OfflineSpeakerDiarizationConfig _config;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config)
    {
        foreach (var path in new[] { config.Segmentation.Pyannote.Model, config.Embedding.Model })
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException($"Model file not found: '{path}'", path);
        _config = config;
    }

    public int SampleRate => Rate;

    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(
        float[] samples, OfflineSpeakerDiarizationProgressCallback? callback, IntPtr arg)
    {
        // Pieces of voiced audio as (start, end) sample ranges, each at most MaxPiece long.
        var pieces = new List<(int Start, int End)>();
        foreach (var (s, e) in VoicedRegions(samples))
        {
            var n = (int)Math.Ceiling((e - s) / (MaxPiece * Rate));
            for (var i = 0; i < n; i++)
                pieces.Add((s + (int)((long)(e - s) * i / n), s + (int)((long)(e - s) * (i + 1) / n)));
        }

        var features = new List<double>();
        for (var i = 0; i < pieces.Count; i++)
        {
            features.Add(Math.Log2(Pitch(samples, pieces[i].Start, pieces[i].End)));
            if (callback is not null && callback(i + 1, pieces.Count, arg) != 0)
                break;
        }
        pieces.RemoveRange(features.Count, pieces.Count - features.Count);

        var clusters = Cluster(features);
        // Labels in order of first appearance: 0, 1, ...
        var labels = new Dictionary<int, int>();
        var result = new List<OfflineSpeakerDiarizationSegment>();
        for (var i = 0; i < pieces.Count; i++)
        {
            if (!labels.TryGetValue(clusters[i], out var speaker))
                labels[clusters[i]] = speaker = labels.Count;
            var start = pieces[i].Start / (float)Rate;
            var end = pieces[i].End / (float)Rate;
            if (result.Count > 0 && result[^1].Speaker == speaker && result[^1].End == start)
                result[^1] = new OfflineSpeakerDiarizationSegment { Start = result[^1].Start, End = end, Speaker = speaker };
            else
                result.Add(new OfflineSpeakerDiarizationSegment { Start = start, End = end, Speaker = speaker });
        }
        return result.ToArray();
    }

    /// <summary>Runs of frames louder than a tenth of the loudest frame's RMS, with short gaps bridged and short runs dropped.</summary>
    private List<(int Start, int End)> VoicedRegions(float[] samples)
    {
        var frames = samples.Length / Frame;
        var rms = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var i = f * Frame; i < (f + 1) * Frame; i++) sum += samples[i] * samples[i];
            rms[f] = Math.Sqrt(sum / Frame);
        }
        var limit = (frames == 0 ? 0 : rms.Max()) * 0.1;
        var regions = new List<(int Start, int End)>();
        for (var f = 0; f < frames; f++)
        {
            if (rms[f] <= limit || limit == 0) continue;
            var end = f;
            while (end < frames && rms[end] > limit) end++;
            var (s, e) = (f * Frame, end * Frame);
            if (regions.Count > 0 && s - regions[^1].End < _config.MinDurationOff * Rate)
                regions[^1] = (regions[^1].Start, e);
            else
                regions.Add((s, e));
            f = end;
        }
        regions.RemoveAll(r => r.End - r.Start < _config.MinDurationOn * Rate);
        return regions;
    }

    /// <summary>Median pitch (60–400 Hz) of 30 ms frames taken every 100 ms, by normalised autocorrelation.</summary>
    private static double Pitch(float[] x, int start, int end)
    {
        int minLag = Rate / 400, maxLag = Rate / 60;
        var pitches = new List<double>();
        for (var p = start; p + Frame + maxLag <= end; p += Rate / 10)
        {
            var corr = new double[maxLag + 1];
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                double c = 0, e0 = 0, e1 = 0;
                for (var i = p; i < p + Frame; i++)
                {
                    c += x[i] * x[i + lag];
                    e0 += x[i] * x[i];
                    e1 += x[i + lag] * x[i + lag];
                }
                corr[lag] = e0 * e1 > 0 ? c / Math.Sqrt(e0 * e1) : 0;
            }
            var best = corr.Max();
            // The first lag close to the best one: its multiples (sub-octaves) correlate as well.
            var found = Enumerable.Range(minLag, maxLag - minLag + 1).First(l => corr[l] >= best * 0.9);
            pitches.Add((double)Rate / found);
        }
        if (pitches.Count == 0) return 150;
        pitches.Sort();
        return pitches[pitches.Count / 2];
    }

    /// <summary>
    /// Agglomerative clustering of 1-D features (log2 pitch, so distances are octaves) by mean linkage:
    /// merges the closest pair until NumClusters remain, or, when NumClusters is not positive, while the
    /// closest pair is nearer than Threshold. Returns a cluster id per feature.
    /// </summary>
    private int[] Cluster(List<double> features)
    {
        // In one dimension the closest clusters are always neighbours in sorted order.
        var order = Enumerable.Range(0, features.Count).OrderBy(i => features[i]).ToList();
        var groups = order.Select(i => new List<int> { i }).ToList();
        double Mean(List<int> g) => g.Average(i => features[i]);
        var target = _config.Clustering.NumClusters;
        while (groups.Count > 1 && (target <= 0 || groups.Count > target))
        {
            var k = Enumerable.Range(0, groups.Count - 1).MinBy(j => Mean(groups[j + 1]) - Mean(groups[j]));
            if (target <= 0 && Mean(groups[k + 1]) - Mean(groups[k]) > _config.Clustering.Threshold) break;
            groups[k].AddRange(groups[k + 1]);
            groups.RemoveAt(k + 1);
        }
        var ids = new int[features.Count];
        for (var g = 0; g < groups.Count; g++)
            foreach (var i in groups[g]) ids[i] = g;
        return ids;
    }
}
