namespace MeetingScribe.Models;

/// <summary>
/// Detected GPU hardware information.
/// </summary>
public sealed class GpuInfo
{
    /// <summary>Whether a compatible NVIDIA GPU with CUDA was detected.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>GPU model name, e.g. "NVIDIA GeForce RTX 3060".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Total VRAM in megabytes.</summary>
    public long VramTotalMb { get; init; }

    /// <summary>Free VRAM in megabytes.</summary>
    public long VramFreeMb { get; init; }

    /// <summary>CUDA version string, e.g. "11.8".</summary>
    public string CudaVersion { get; init; } = string.Empty;

    /// <summary>NVIDIA driver version string.</summary>
    public string DriverVersion { get; init; } = string.Empty;

    /// <summary>Human-readable VRAM string, e.g. "8.0 GB".</summary>
    public string VramText => VramTotalMb >= 1024
        ? $"{VramTotalMb / 1024.0:F1} GB"
        : $"{VramTotalMb} MB";

    /// <summary>Human-readable description for the UI label.</summary>
    public string StatusText => IsAvailable
        ? $"{Name} — {VramText} VRAM"
        : Helpers.Loc.HomeNoNvidiaGpu;

    /// <summary>Recommended Whisper model for this GPU.</summary>
    public WhisperModelInfo RecommendedModel
    {
        get
        {
            // A missing GPU and one under 2000 MB VRAM both get "base". Example: 3072 MB gives
            // "small", 8192 MB gives "large-v3-turbo".
            if (!IsAvailable || VramTotalMb < 2000)
                return WhisperModelInfo.AllModels.First(m => m.Name == "base");

            if (VramTotalMb < 4000)
                return WhisperModelInfo.AllModels.First(m => m.Name == "small");

            if (VramTotalMb < 6000)
                return WhisperModelInfo.AllModels.First(m => m.Name == "medium");

            // First throws if a name below is missing from AllModels, so these strings must stay
            // in step with that list.
            return WhisperModelInfo.AllModels.First(m => m.Name == "large-v3-turbo");
        }
    }

    /// <summary>
    /// Returns a new instance on every access, not a shared one.
    /// </summary>
    public static GpuInfo None => new() { IsAvailable = false };
}
