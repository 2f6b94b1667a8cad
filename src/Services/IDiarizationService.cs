using MeetingScribe.Helpers;

namespace MeetingScribe.Services;

public sealed class SpeakerSegment
{
    public double StartSec { get; set; }
    public double EndSec { get; set; }
    public string Speaker { get; set; } = string.Empty;
}

public sealed class DiarizationProgress
{
    public double Percentage { get; init; }
    public string StatusText { get; init; } = string.Empty;

    public static DiarizationProgress Downloading(double pct) =>
        new() { Percentage = pct, StatusText = Loc.DiaDownloading };

    public static DiarizationProgress Analyzing(double pct) =>
        new() { Percentage = pct, StatusText = Loc.DiaAnalyzing };

    public static DiarizationProgress Done(int speakers) =>
        new() { Percentage = 100, StatusText = string.Format(Loc.DiaSpeakersFound, speakers) };
}
