namespace MeetingScribe.Helpers;

/// <summary>
/// Single source of truth for license-based feature restrictions.
/// </summary>
public static class FeatureGate
{
    /// <summary>Export (SRT/VTT/JSON/DOCX/PDF) — locked in trial.</summary>
    public static bool CanExport(bool isLicensed) => isLicensed;

    /// <summary>Batch processing — locked in trial.</summary>
    public static bool CanUseBatch(bool isLicensed) => isLicensed;

    /// <summary>URL/YouTube download — locked in trial.</summary>
    public static bool CanUseUrlDownload(bool isLicensed) => isLicensed;

    /// <summary>AI summaries — locked in trial.</summary>
    public static bool CanUseAiSummary(bool isLicensed) => isLicensed;

    /// <summary>Speaker diarization — locked in trial.</summary>
    public static bool CanUseDiarization(bool isLicensed) => isLicensed;

    /// <summary>Max transcription minutes — 5 min in trial.</summary>
    public static int MaxTranscriptionMinutes(bool isLicensed) => isLicensed ? int.MaxValue : 5;

    /// <summary>Max meetings in library — 5 in trial.</summary>
    public static int MaxLibraryMeetings(bool isLicensed) => isLicensed ? int.MaxValue : 5;
}
