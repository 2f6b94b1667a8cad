/*
 * User preferences, with their defaults set by property initializers. An instance built with new
 * carries these values until a caller assigns others.
 */
namespace MeetingScribe.Models;

public sealed class AppSettings
{
    public bool RemoveFillerWords { get; set; } = false;
    public bool EnableDiarization { get; set; } = false;
    public int DiarizationSpeakerCount { get; set; } = 0;
    /// <summary>
    /// The default matches the Name of the last entry in WhisperModelInfo.AllModels, so a lookup by
    /// Name finds it.
    /// </summary>
    public string? DefaultModel { get; set; } = "large-v3-turbo";
    public string? DefaultLanguage { get; set; } = "Auto";
    public bool UseGpu { get; set; } = true;
    public string OutputFolder { get; set; } = string.Empty;
    public string YtDlpPath { get; set; } = string.Empty;
    public AiProviderConfig AiProvider { get; set; } = new();
    /// <summary>
    /// This is a double, and it starts at 0.75 unless it is assigned.
    /// </summary>
    public double DiarizationThreshold { get; set; } = 0.75;
    public string AppLanguage { get; set; } = "en";

    // Onboarding & UI
    public bool OnboardingCompleted { get; set; } = false;
    public bool HasSeenRecordingConsent { get; set; } = false;
    /// <summary>
    /// Each cloud provider has its own flag, so seeing one provider's warning does not mark the
    /// other as seen.
    /// </summary>
    public bool HasSeenCloudAiWarningOpenAI { get; set; } = false;
    public bool HasSeenCloudAiWarningAnthropic { get; set; } = false;
    public bool AdvancedMode { get; set; } = false;

    // Theme support
    public ThemeMode Theme { get; set; } = ThemeMode.System;

    // Window state persistence
    public double WindowWidth { get; set; }
    /// <summary>
    /// Width and height have no initializer, so both start at 0.0 until they are assigned.
    /// </summary>
    public double WindowHeight { get; set; }
}
