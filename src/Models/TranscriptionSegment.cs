/*
 * One timed piece of transcript text with an optional speaker label and color string. The
 * JsonIgnore helpers format its times for display.
 */
using System.Text.Json.Serialization;

namespace MeetingScribe.Models;

/// <summary>
/// Represents a single segment of transcribed text with timing information.
/// </summary>
public sealed class TranscriptionSegment
{
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public string Text { get; set; } = string.Empty;
    public string? Speaker { get; set; }
    public string? SpeakerColor { get; set; }

    [JsonIgnore]
    public bool HasSpeaker => !string.IsNullOrEmpty(Speaker);

    /// <summary>
    /// hh is the hours component, so a start of 25 hours prints as 01.
    /// </summary>
    [JsonIgnore]
    public string FormattedTimestamp => $"[{Start:hh\\:mm\\:ss} → {End:hh\\:mm\\:ss}]";

    /// <summary>
    /// Short form under an hour: 65 s gives "1:05" and 3725 s gives "1:02:05".
    /// </summary>
    [JsonIgnore]
    public string FormattedStartTime => Start.TotalHours >= 1
        ? Start.ToString(@"h\:mm\:ss")
        : Start.ToString(@"m\:ss");
}
