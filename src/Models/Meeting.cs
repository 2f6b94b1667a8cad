/*
 * A recorded meeting: identity, timing, transcript text and segments, tags, speakers and notes.
 * Each new instance gets a fresh Guid and the current time. The JsonIgnore properties are display
 * strings recomputed from the stored fields and are never written to JSON.
 */
using System.Text.Json.Serialization;

namespace MeetingScribe.Models;

/// <summary>
/// Represents a recorded and transcribed meeting/conversation.
/// </summary>
public sealed class Meeting
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Now;
    public TimeSpan Duration { get; set; }
    public string TranscriptText { get; set; } = string.Empty;
    public List<TranscriptionSegment> Segments { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    public string? AudioFilePath { get; set; }
    public string? Summary { get; set; }
    public string ModelUsed { get; set; } = string.Empty;
    public string Language { get; set; } = "auto";
    public List<string>? Speakers { get; set; }
    public Dictionary<string, string>? SpeakerNames { get; set; }
    public bool Starred { get; set; }
    public string Notes { get; set; } = string.Empty;

    [JsonIgnore]
    public string FormattedDate => Date.ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// The hour part appears only from one hour up. Because hh is the hours component, 25 hours
    /// shows as "01:00:00".
    /// </summary>
    [JsonIgnore]
    public string FormattedDuration => Duration.TotalHours >= 1
        ? Duration.ToString(@"hh\:mm\:ss")
        : Duration.ToString(@"mm\:ss");

    /// <summary>
    /// Longer text is cut to 200 characters plus an ellipsis, so a preview is at most 201
    /// characters.
    /// </summary>
    [JsonIgnore]
    public string TranscriptPreview => TranscriptText.Length <= 200
        ? TranscriptText
        : TranscriptText[..200] + "…";

    /// <summary>
    /// Only spaces split words, so "a\nb c" counts as 2.
    /// </summary>
    [JsonIgnore]
    public int WordCount => string.IsNullOrWhiteSpace(TranscriptText)
        ? 0
        : TranscriptText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
}
