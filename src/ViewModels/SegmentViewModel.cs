using CommunityToolkit.Mvvm.ComponentModel;
using MeetingScribe.Models;

namespace MeetingScribe.ViewModels;

/// <summary>
/// ViewModel wrapping a single transcription segment with editable text/speaker.
/// </summary>
public partial class SegmentViewModel : ObservableObject
{
    private readonly TranscriptionSegment _segment;
    private bool _suppressRenameEvent;

    /// <summary>Gets or sets the original speaker name used as the source key when applying a bulk rename.</summary>
    public string OriginalSpeakerName { get; set; } = string.Empty;

    /// <summary>Creates a new <see cref="SegmentViewModel"/> from the given model segment.</summary>
    public SegmentViewModel(TranscriptionSegment segment)
    {
        _segment = segment;
        Text = segment.Text;
        // The constructor does not set the suppress flag, but OriginalSpeakerName is still empty
        // here, so no rename event can fire.
        SpeakerName = segment.Speaker ?? string.Empty;
    }

    /// <summary>Gets the underlying transcription segment model.</summary>
    public TranscriptionSegment Model => _segment;

    /// <summary>Gets the segment start time.</summary>
    public TimeSpan Start => _segment.Start;

    /// <summary>Gets the segment end time.</summary>
    public TimeSpan End => _segment.End;

    /// <summary>Gets whether a speaker has been assigned to this segment.</summary>
    public bool HasSpeaker => _segment.HasSpeaker;

    /// <summary>Gets the start time formatted as hh:mm:ss.</summary>
    public string FormattedStartTime => _segment.FormattedStartTime;

    /// <summary>Gets the assigned speaker color hex string, or null when no speaker is assigned.</summary>
    public string? SpeakerColor => _segment.SpeakerColor;

    /// <summary>True when diarization has been run for this segment.</summary>
    public bool DiarizationWasRun { get; set; }

    /// <summary>Index of the speaker group this segment belongs to.</summary>
    [ObservableProperty]
    private int _speakerGroupIndex;

    /// <summary>Editable segment text.</summary>
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>Currently assigned speaker label.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplaySpeakerName))]
    private string _speakerName = string.Empty;

    /// <summary>Whether this segment's time range contains the current playback position.</summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>Whether this segment is checked for bulk assignment.</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>True when SpeakerName is a real diarizer-assigned name (has a speaker color), not a placeholder.</summary>
    public bool HasRealSpeaker => !string.IsNullOrEmpty(SpeakerColor);

    /// <summary>Speaker name for display: shows the assigned name, or "Unassigned" when diarization ran but didn't match, or "Unknown" when diarization hasn't been run.</summary>
    public string DisplaySpeakerName
    {
        get
        {
            // A non-empty SpeakerName is shown as is, even when it holds only whitespace.
            if (!string.IsNullOrEmpty(SpeakerName))
                return SpeakerName;
            return DiarizationWasRun
                ? MeetingScribe.Helpers.Loc.DetailSpeakerUnassigned
                : MeetingScribe.Helpers.Loc.DetailSpeakerUnknown;
        }
    }

    /// <summary>Raised when SpeakerName changes to a non-placeholder value. Args: oldName, newName.</summary>
    public event Action<string, string>? SpeakerRenamed;

    /// <summary>
    /// Raised when the user picks a real cluster via the per-segment dropdown. Args: segment, chosenClusterKey.
    /// </summary>
    public event Action<SegmentViewModel, string>? SpeakerChanged;

    /// <summary>Sets SpeakerName without raising SpeakerRenamed — used by LoadSegments init pass.</summary>
    public void SetSpeakerNameSilent(string name)
    {
        // The flag must be set before SpeakerName is assigned, because the generated setter calls
        // OnSpeakerNameChanged synchronously.
        _suppressRenameEvent = true;
        SpeakerName = name;
        OriginalSpeakerName = name;
        // The model gets the raw name here, overwriting the trimmed value written by
        // OnSpeakerNameChanged.
        _segment.Speaker = name;
        _suppressRenameEvent = false;
    }

    partial void OnTextChanged(string value) => _segment.Text = value;

    partial void OnSpeakerNameChanged(string value)
    {
        // Blank or whitespace names are stored on the model as null, and others are trimmed, so "
        // Bob " is saved as "Bob".
        var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        _segment.Speaker = normalized;

        // Model sync above still runs during a silent set; only the rename notice is skipped.
        if (_suppressRenameEvent) return;

        // OriginalSpeakerName is the rename source key: it is advanced to the new name before the
        // event fires, so renaming "A" to "B" then "B" to "C" raises (A,B) then (B,C), never
        // (A,C).
        var oldName = OriginalSpeakerName;
        // Clearing the name or setting it back to the same trimmed value raises nothing, and a
        // segment whose original name is empty never raises a rename.
        if (!string.IsNullOrEmpty(oldName) && normalized != null && oldName != normalized)
        {
            OriginalSpeakerName = normalized;
            SpeakerRenamed?.Invoke(oldName, normalized);
        }
    }
}
