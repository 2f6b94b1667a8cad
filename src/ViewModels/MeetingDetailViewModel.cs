/*
 * Backs the detail page for one saved meeting. LoadMeeting fills the observable properties, builds
 * a SegmentViewModel for each transcript segment and opens the audio file in a MediaPlayer, after
 * which the view can play, seek, edit, merge and relabel segments. Segment and speaker edits go
 * back into the shared Meeting model through SaveSegmentEditsAsync, which rebuilds the transcript
 * text and the speaker list and saves through the meeting library. Summary generation and post-hoc
 * diarization run as cancellable async commands, each with its own CancellationTokenSource, and
 * report progress through the dispatcher captured in the constructor. Export and AI summary are
 * license-gated and are re-evaluated when the license service raises its change event, and Dispose
 * stops playback, releases the player and unhooks that event.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Windows.Foundation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;

namespace MeetingScribe.ViewModels;

public partial class MeetingDetailViewModel : ObservableObject, IDisposable
{
    private readonly IMeetingLibraryService _meetingLibrary;
    private readonly IAiSummaryService _aiSummary;
    private readonly ISettingsService _settingsService;
    private readonly IExportService _exportService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Captured on the constructing thread; media player events, license changes and progress
    /// reports are queued through it before they touch bound properties.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance, since a new lambda
    /// would not match the stored subscription.
    /// </summary>
    private readonly Action _licenseChangedHandler;

    [ObservableProperty]
    public partial string Title { get; set; }

    [ObservableProperty]
    public partial string DateText { get; set; }

    [ObservableProperty]
    public partial string TranscriptText { get; set; }

    [ObservableProperty]
    public partial string FormattedDuration { get; set; }

    [ObservableProperty]
    public partial int SegmentCount { get; set; }

    [ObservableProperty]
    public partial int WordCount { get; set; }

    [ObservableProperty]
    public partial string? StatusText { get; set; }

    /// <summary>
    /// Recomputed from the current license state on every read; with no backing field, the view
    /// only sees a change when _licenseChangedHandler raises PropertyChanged for it.
    /// </summary>
    public bool CanExport => FeatureGate.CanExport(_licenseService.CurrentState.IsLicensed);

    /// <summary>License-aware check for whether the AI summary button should be enabled.</summary>
    public bool CanGenerateSummaryGate => FeatureGate.CanUseAiSummary(_licenseService.CurrentState.IsLicensed);

    // ── Summary properties ──

    [ObservableProperty]
    public partial IReadOnlyList<string> SummaryLanguages { get; set; }

    /// <summary>
    /// Holds either the localized Auto entry or one of the language names in SummaryLanguages;
    /// GenerateSummaryAsync turns the Auto entry into null.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedSummaryLanguage { get; set; }

    [ObservableProperty]
    public partial string? SummaryText { get; set; }

    /// <summary>
    /// Raises CanExecuteChanged on GenerateSummaryCommand whenever a run starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateSummaryCommand))]
    public partial bool IsSummarizing { get; set; }

    /// <summary>
    /// SummaryText and IsSummarizing both feed HasSummary and ShowSummaryPrompt, so a change to
    /// either one recomputes both.
    /// </summary>
    partial void OnSummaryTextChanged(string? value) => UpdateSummaryVisibility();

    partial void OnIsSummarizingChanged(bool value) => UpdateSummaryVisibility();

    /// <summary>
    /// The prompt shows only when there is no summary text and no run in progress. An empty string
    /// counts as no summary, so a run that returns empty text shows the prompt again once
    /// IsSummarizing drops to false.
    /// </summary>
    private void UpdateSummaryVisibility()
    {
        HasSummary = !string.IsNullOrEmpty(SummaryText);
        ShowSummaryPrompt = !HasSummary && !IsSummarizing;
    }

    [ObservableProperty]
    public partial string? SummaryStatusText { get; set; }

    [ObservableProperty]
    public partial bool HasSummary { get; set; }

    [ObservableProperty]
    public partial bool ShowSummaryPrompt { get; set; }

    [ObservableProperty]
    public partial bool ShowCloudAiWarning { get; set; }

    [ObservableProperty]
    public partial string? CloudAiWarningText { get; set; }

    public Meeting? Meeting => _meeting;

    public event Action? GoBackRequested;
    /// <summary>
    /// The view answers with the user's choice; with no handler attached, DeleteAsync treats the
    /// delete as declined.
    /// </summary>
    public event Func<Meeting, Task<bool>>? DeleteConfirmation;

    public ObservableCollection<SegmentViewModel> Segments { get; } = new();

    /// <summary>
    /// The meeting on display. Each segment row exposes its underlying Segment as Model, which the
    /// merge, delete and color steps change directly before saving.
    /// </summary>
    private Meeting? _meeting;
    /// <summary>
    /// Each source exists only while its run is active. The run's finally block disposes and clears
    /// it, so the cancel commands do nothing between runs.
    /// </summary>
    private CancellationTokenSource? _summaryCts;
    private CancellationTokenSource? _diaCts;



    /// <summary>
    /// Distinct display names in order of first appearance, rebuilt by RebuildUniqueSpeakers after
    /// relabels; HasSpeakers follows it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasSpeakers))]
    [ObservableProperty]
    public partial IReadOnlyList<string> UniqueSpeakers { get; set; }

    public bool HasSpeakers => UniqueSpeakers.Count > 0;

    // Post-Hoc Diarization Options
    public IReadOnlyList<string> DiaPostHocSpeakerOptions { get; } = new[] { Helpers.Loc.DiaSpeakerCountAuto, "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };

    /// <summary>
    /// Index into DiaPostHocSpeakerOptions: 0 is the Auto entry and 1 to 10 pick the count at that
    /// position, e.g. index 3 selects "3". RunDiarizationAsync stores the index itself in settings.
    /// </summary>
    [ObservableProperty]
    public partial int DiaPostHocSpeakerIndex { get; set; }

    // Audio playback
    private Windows.Media.Playback.MediaPlayer? _mediaPlayer;
    /// <summary>
    /// Polls the player every 200 ms while it plays, updating the slider, the time text and the
    /// highlighted segment; it stops whenever playback pauses or ends.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? _playbackTimer;

    /// <summary>
    /// Only MediaOpened sets this to true, so a file that exists but fails to open keeps
    /// CanRunDiarization false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunDiarization))]
    public partial bool HasAudio { get; set; }

    [NotifyPropertyChangedFor(nameof(PlayPauseGlyph))]
    [ObservableProperty]
    public partial bool IsPlaying { get; set; }

    public string PlayPauseGlyph => IsPlaying ? "\uE769" : "\uE768"; // Pause : Play

    [NotifyPropertyChangedFor(nameof(PlaybackSpeedText))]
    [ObservableProperty]
    public partial double PlaybackSpeed { get; set; } = 1.0;

    /// <summary>
    /// Reaches the player only when one is loaded.
    /// </summary>
    partial void OnPlaybackSpeedChanged(double value)
    {
        if (_mediaPlayer?.PlaybackSession != null)
            _mediaPlayer.PlaybackSession.PlaybackRate = value;
    }

    /// <summary>
    /// Exactly 1.0 shows as "1×". Other values use current-culture formatting, e.g. 1.5 gives
    /// "1.5×" in an English culture.
    /// </summary>
    public string PlaybackSpeedText => PlaybackSpeed == 1.0 ? "1×" : $"{PlaybackSpeed}×";

    [RelayCommand]
    private void SetSpeed(double speed) => PlaybackSpeed = speed;

    [ObservableProperty]
    public partial double PlaybackPosition { get; set; }

    /// <summary>
    /// Fires both when the user drags the slider and when the timer writes the current position,
    /// and the 0.5 s threshold tells the two apart. For example, a tick writing 12.1 while the
    /// player is at 12.3 does not seek, but a drag to 40 does.
    /// </summary>
    partial void OnPlaybackPositionChanged(double value)
    {
        if (_mediaPlayer != null)
        {
            var target = TimeSpan.FromSeconds(value);
            var current = _mediaPlayer.PlaybackSession.Position;
            if (Math.Abs((target - current).TotalSeconds) > 0.5)
                _mediaPlayer.PlaybackSession.Position = target;
        }
    }

    [ObservableProperty]
    public partial double PlaybackDuration { get; set; }

    [ObservableProperty]
    public partial string PlaybackTimeText { get; set; } = "";

    /// <summary>
    /// The segment last marked IsActive by the timer, kept so its highlight can be cleared when
    /// playback moves into another segment.
    /// </summary>
    [ObservableProperty]
    public partial SegmentViewModel? CurrentSegment { get; set; }

    [ObservableProperty]
    public partial bool HasSegments { get; set; }

    public bool HasNoSegments => !HasSegments;

    /// <summary>
    /// Kept in step with the rows' IsSelected flags by the handler attached in LoadSegments;
    /// bulk-clearing commands also set it to 0 directly.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasSelectedSegments))]
    [NotifyPropertyChangedFor(nameof(SelectedSegmentsText))]
    [ObservableProperty]
    public partial int SelectedSegmentCount { get; set; }

    public bool HasSelectedSegments => SelectedSegmentCount > 0;
    /// <summary>
    /// The localized format string receives the count as its only argument.
    /// </summary>
    public string SelectedSegmentsText => string.Format(Helpers.Loc.DetailSelectedSegments, SelectedSegmentCount);

    /// <summary>
    /// Read from settings on each access; nothing here raises PropertyChanged for it.
    /// </summary>
    public bool IsLmStudioProvider => _settingsService.Settings.AiProvider.Type == AiProviderType.LMStudio;

    private readonly IDiarizationService _diarizationService;

    /// <summary>
    /// Changes to HasAudio and IsDiarizing raise change notifications for this property, but a
    /// change in AreModelsDownloaded alone does not.
    /// </summary>
    public bool CanRunDiarization => HasAudio && _diarizationService.AreModelsDownloaded && !IsDiarizing;

    [NotifyPropertyChangedFor(nameof(CanRunDiarization))]
    [ObservableProperty]
    public partial bool IsDiarizing { get; set; }

    [ObservableProperty]
    public partial string? DiarizationStatus { get; set; }

    [ObservableProperty]
    public partial double DiarizationProgress { get; set; }

    [ObservableProperty]
    public partial bool DiarizationIsIndeterminate { get; set; }

    /// <summary>
    /// Must run on the UI thread, because it captures that thread's dispatcher. It seeds every
    /// non-nullable string and list so that bindings see no null before LoadMeeting.
    /// </summary>
    public MeetingDetailViewModel(
        IMeetingLibraryService meetingLibrary,
        IAiSummaryService aiSummary,
        ISettingsService settingsService,
        IExportService exportService,
        ILicenseService licenseService,
        IDiarizationService diarizationService)
    {
        _meetingLibrary = meetingLibrary;
        _licenseService = licenseService;
        _aiSummary = aiSummary;
        _settingsService = settingsService;
        _exportService = exportService;
        _diarizationService = diarizationService;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        Title = "";
        DateText = "";
        TranscriptText = "";
        FormattedDuration = "";
        PlaybackTimeText = "0:00 / 0:00";
        UniqueSpeakers = Array.Empty<string>();
        // Also selects the Auto summary language.
        RefreshSummaryLanguages();
        HasSummary = false;
        // Matches what UpdateSummaryVisibility computes for an empty SummaryText while idle.
        ShowSummaryPrompt = true;
        ShowCloudAiWarning = false;
        CloudAiWarningText = null;

        // License state changes broadcast from whichever VM activated the license.
        // Re-evaluate the export/AI gates so we don't need a reload.
        _licenseChangedHandler = () =>
        {
            // The notifications are queued onto the captured dispatcher, so PropertyChanged is
            // raised on the UI thread whichever thread raises the license event.
            _dispatcherQueue.TryEnqueue(() =>
            {
                OnPropertyChanged(nameof(CanExport));
                OnPropertyChanged(nameof(CanGenerateSummaryGate));
            });
        };
        _licenseService.LicenseStateChanged += _licenseChangedHandler;
    }

    /// <summary>Re-localizes combobox items after a language switch (ObservableProperty doesn't re-evaluate them).</summary>
    public void RefreshLocalized() => RefreshSummaryLanguages();

    /// <summary>
    /// Replaces the whole array so the property raises a change. The first entry is the localized
    /// Auto label, and the rest are fixed native names passed to the summary service as-is.
    /// Resetting the selection to Auto drops any earlier choice.
    /// </summary>
    private void RefreshSummaryLanguages()
    {
        SummaryLanguages = new[] { Helpers.Loc.DetailSummaryLangAuto, "Deutsch", "English", "Français", "Español", "Italiano", "Português", "Русский", "العربية", "中文", "日本語" };
        SelectedSummaryLanguage = Helpers.Loc.DetailSummaryLangAuto;
    }

    /// <summary>
    /// Can be called again on the same instance for another meeting: LoadSegments rebuilds the rows
    /// from scratch and InitAudioPlayer releases the previous player.
    /// </summary>
    public void LoadMeeting(Meeting meeting)
    {
        _meeting = meeting;
        // Reset the summary language list and selection to Auto.
        RefreshSummaryLanguages();

        Title = meeting.Title;
        DateText = meeting.FormattedDate;
        TranscriptText = meeting.TranscriptText;
        FormattedDuration = meeting.FormattedDuration;
        WordCount = meeting.WordCount;
        // Setting SummaryText runs UpdateSummaryVisibility, so the summary area and the prompt
        // match the stored summary.
        SummaryText = meeting.Summary;

        LoadSegments(meeting);
        // Audio
        InitAudioPlayer(meeting.AudioFilePath);
    }

    /// <summary>Builds the segment rows, speaker chips and groups; also run after "Detect speakers".</summary>
    private void LoadSegments(Meeting meeting)
    {
        // Clearing the rows drops any selection, so the count is reset to match.
        Segments.Clear();
        SelectedSegmentCount = 0;
        // Determine whether this meeting has actual speakers assigned
        var diarizationWasRun = meeting.Speakers is { Count: > 0 };
        // A non-empty Speakers list marks the meeting as already diarized, and each row receives
        // that flag.
        foreach (var segment in meeting.Segments)
        {
            var vm = new SegmentViewModel(segment)
            {
                OriginalSpeakerName = segment.Speaker ?? "",
                DiarizationWasRun = diarizationWasRun,
            };
            vm.SpeakerRenamed += OnSpeakerRenamed;
            // Counts all rows again on each change instead of adding or subtracting, so the count
            // cannot drift from the flags.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SegmentViewModel.IsSelected))
                    SelectedSegmentCount = Segments.Count(s => s.IsSelected);
            };
            Segments.Add(vm);
        }
        // Apply saved speaker name mapping (e.g. UUID → "Sprecher 1") from DB
        if (meeting.SpeakerNames is { Count: > 0 })
        {
            // SpeakerNames maps stored labels to user-chosen names; rows whose label has no entry
            // keep it as their name.
            foreach (var seg in Segments)
            {
                if (!string.IsNullOrEmpty(seg.SpeakerName) && meeting.SpeakerNames.TryGetValue(seg.SpeakerName, out var displayName))
                    seg.SetSpeakerNameSilent(displayName);
            }
        }
        HasSegments = Segments.Count > 0;
        OnPropertyChanged(nameof(HasNoSegments));
        // Both use the final names, so they run after the mapping has been applied.
        RebuildUniqueSpeakers();
        AssignSpeakerGroupIndices();
    }

    /// <summary>
    /// HasAudio starts false and only MediaOpened sets it true, so a missing path, a missing file
    /// or a failed open all leave playback and diarization off.
    /// </summary>
    private void InitAudioPlayer(string? audioPath)
    {
        HasAudio = false;
        // A player from a meeting loaded before is stopped and released first.
        _playbackTimer?.Stop();
        // A player left from an earlier meeting is disposed and cleared before a new one is
        // created.
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
        if (string.IsNullOrEmpty(audioPath) || !System.IO.File.Exists(audioPath)) return;

        try
        {
            _mediaPlayer = new Windows.Media.Playback.MediaPlayer();
            // The Uri constructor needs an absolute path here; a relative one throws and ends in
            // the catch below.
            _mediaPlayer.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(audioPath));
            _mediaPlayer.AutoPlay = false;
            // MediaPlayer raises its events off the UI thread, hence the dispatcher hop before any
            // bound property is set.
            _mediaPlayer.MediaOpened += (_, _) =>
            {
                _dispatcherQueue.TryEnqueue(() =>
                {
                    PlaybackDuration = _mediaPlayer.PlaybackSession.NaturalDuration.TotalSeconds;
                    PlaybackTimeText = "0:00 / " + FormatTime(TimeSpan.FromSeconds(PlaybackDuration));
                    HasAudio = true;
                });
            };
            _mediaPlayer.MediaFailed += (_, _) =>
            {
                _dispatcherQueue.TryEnqueue(() => { HasAudio = false; });
            };

            // Created here, but started only by PlayPause.
            _playbackTimer = new Microsoft.UI.Xaml.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _playbackTimer.Tick += OnPlaybackTimerTick;
        }
        catch
        {
            HasAudio = false;
        }
    }

    /// <summary>
    /// Each tick copies the player position into PlaybackPosition; OnPlaybackPositionChanged then
    /// sees a difference under 0.5 s and does not seek.
    /// </summary>
    private void OnPlaybackTimerTick(object? sender, object e)
    {
        if (_mediaPlayer is null) return;
        var pos = _mediaPlayer.PlaybackSession.Position;
        PlaybackPosition = pos.TotalSeconds;
        PlaybackTimeText = FormatTime(pos) + " / " + FormatTime(TimeSpan.FromSeconds(PlaybackDuration));

        // Active segment highlight
        var segment = Segments.FirstOrDefault(s => pos >= s.Start && pos < s.End);
        // Segment ranges are half-open, from Start inclusive to End exclusive, so at a shared
        // boundary the later segment wins. In a gap between segments nothing matches and the
        // previous highlight stays.
        if (segment is not null && segment != CurrentSegment)
        {
            if (CurrentSegment is not null)
                CurrentSegment.IsActive = false;
            segment.IsActive = true;
            CurrentSegment = segment;
        }

        // Catches playback that stopped on its own, such as at the end of the file, so IsPlaying
        // and the glyph reset without a user action.
        if (_mediaPlayer.PlaybackSession.PlaybackState != Windows.Media.Playback.MediaPlaybackState.Playing)
        {
            _playbackTimer?.Stop();
            IsPlaying = false;
        }
    }

    [RelayCommand]
    private void PlayPause()
    {
        if (_mediaPlayer is null) return;
        // Decides from the player's own state rather than from IsPlaying.
        if (_mediaPlayer.PlaybackSession.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing)
        {
            _mediaPlayer.Pause();
            _playbackTimer?.Stop();
            IsPlaying = false;
        }
        else
        {
            _mediaPlayer.Play();
            _playbackTimer?.Start();
            IsPlaying = true;
        }
    }

    [RelayCommand]
    private void SeekToSegment(SegmentViewModel segment)
    {
        // Seeks first, then starts playback only if paused; while playing it just jumps.
        if (_mediaPlayer is null || segment is null) return;
        _mediaPlayer.PlaybackSession.Position = segment.Start;
        if (!IsPlaying) PlayPause();
    }

    [RelayCommand]
    private async Task SaveSegmentEditsAsync()
    {
        // Rebuilds the flat transcript with one line per model segment: a segment at time T with
        // speaker A and text "Hi" becomes "[T] A: Hi", and one without a speaker becomes "[T] Hi",
        // where T is whatever FormattedStartTime returns.
        if (_meeting is null) return;
        // Update transcript text from segments
        _meeting.TranscriptText = string.Join("\n", _meeting.Segments.Select(s =>
            $"[{s.FormattedStartTime}]{(s.HasSpeaker ? " " + s.Speaker + ":" : "")} {s.Text}"));
        TranscriptText = _meeting.TranscriptText;
        // Speakers becomes the distinct labels in order of first appearance.
        _meeting.Speakers = _meeting.Segments.Where(s => s.HasSpeaker)
            .Select(s => s.Speaker!).Distinct().ToList();
        await _meetingLibrary.SaveMeetingAsync(_meeting);
    }

    /// <summary>
    /// Uses the rows' display names, not the model labels, in order of first appearance, and leaves
    /// out empty names.
    /// </summary>
    public void RebuildUniqueSpeakers()
    {
        UniqueSpeakers = Segments
            .Where(s => !string.IsNullOrEmpty(s.SpeakerName))
            .Select(s => s.SpeakerName)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Reassigns a segment to a different (possibly existing) speaker and syncs color.
    /// </summary>
    public void AssignSpeakerToSegment(SegmentViewModel segment, string newSpeaker)
    {
        // Empty names and reassignments to the same name return early, so no save is started.
        if (string.IsNullOrEmpty(newSpeaker) || segment.SpeakerName == newSpeaker) return;
        segment.SetSpeakerNameSilent(newSpeaker);

        // Sync color from existing segment of target speaker
        var existing = Segments.FirstOrDefault(s => s.SpeakerName == newSpeaker && s != segment);
        // The moved segment takes the color of another segment that already has the target name;
        // if the name is new, it keeps its current color.
        if (existing?.SpeakerColor is not null)
            segment.Model.SpeakerColor = existing.SpeakerColor;

        // The save is started without being awaited, since this method is synchronous.
        _ = SaveSegmentEditsAsync();
    }

    [RelayCommand]
    private async Task AssignSpeakerToSelectedAsync(string speaker)
    {
        if (_meeting is null || string.IsNullOrEmpty(speaker)) return;
        var selected = Segments.Where(s => s.IsSelected).ToList();
        if (selected.Count == 0) return;

        foreach (var segment in selected)
        {
            segment.SetSpeakerNameSilent(speaker);
            // Update color from target speaker
            var existing = Segments.FirstOrDefault(s => s.SpeakerName == speaker && !selected.Contains(s));
            // The color source has to lie outside the selection, because selected rows renamed in
            // earlier iterations already carry the new name but still have their old colors.
            if (existing?.SpeakerColor is not null)
                segment.Model.SpeakerColor = existing.SpeakerColor;
            // Clearing IsSelected fires the row handler, which recounts SelectedSegmentCount, so
            // the count reaches 0 by the end of the loop.
            segment.IsSelected = false;
        }

        RebuildUniqueSpeakers();
        await SaveSegmentEditsAsync();
    }

    /// <summary>
    /// Merges all segments from one speaker into another.
    /// </summary>
    [RelayCommand]
    private async Task MergeSpeakersAsync((string source, string target) args)
    {
        // The tuple lets a single command parameter carry both the source name and the target
        // name.
        if (_meeting is null) return;
        var (source, target) = args;
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || source == target) return;

        // The color is taken before the loop, from the first row that already had the target name;
        // if there is none, merged rows keep their colors.
        var targetSegment = Segments.FirstOrDefault(s => s.SpeakerName == target);

        // ToList fixes the set of rows before any of them is renamed.
        foreach (var segment in Segments.Where(s => s.SpeakerName == source).ToList())
        {
            segment.SetSpeakerNameSilent(target);
            if (targetSegment?.SpeakerColor is not null)
                segment.Model.SpeakerColor = targetSegment.SpeakerColor;
        }

        RebuildUniqueSpeakers();
        await SaveSegmentEditsAsync();
        StatusText = string.Format(Helpers.Loc.DiaMergedSpeakers, source, target);
    }

    /// <summary>
    /// Syncs speaker renames to all segments with the same original name.
    /// </summary>
    private void OnSpeakerRenamed(string oldName, string newName)
    {
        // Rows are matched by OriginalSpeakerName, the label each row was built with.
        foreach (var s in Segments)
        {
            if (s is not null && s.OriginalSpeakerName == oldName && s.SpeakerName != newName)
                s.SetSpeakerNameSilent(newName);
        }
        if (_meeting is not null)
        {
            _meeting.SpeakerNames ??= new();
            // SpeakerNames is keyed by stored label. If oldName is already a mapped value, that
            // key is reused; otherwise oldName itself becomes the key. E.g. with {S1 → "Anna"},
            // renaming "Anna" to "Ben" writes S1 → "Ben", and renaming an unmapped "S2" adds S2 →
            // the new name.
            var key = _meeting.SpeakerNames.FirstOrDefault(kv => kv.Value == oldName).Key ?? oldName;
            _meeting.SpeakerNames[key] = newName;
        }
        RebuildUniqueSpeakers();
        _ = SaveSegmentEditsAsync();
    }

    /// <summary>
    /// Numbers consecutive runs of the same speaker name, so every change of speaker starts a new
    /// group; e.g. names A, A, B, A get 1, 1, 2, 3. It is called only from LoadSegments, so the
    /// groups reflect the names at load time.
    /// </summary>
    private void AssignSpeakerGroupIndices()
    {
        string? lastSpeaker = null;
        int groupIndex = 0;
        foreach (var s in Segments)
        {
            if (s.SpeakerName != lastSpeaker)
            {
                groupIndex++;
                lastSpeaker = s.SpeakerName;
            }
            s.SpeakerGroupIndex = groupIndex;
        }
    }

    /// <summary>
    /// Each row's handler already recounts as it is cleared; the final assignment sets the same 0
    /// directly.
    /// </summary>
    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var s in Segments) s.IsSelected = false;
        SelectedSegmentCount = 0;
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        // Removes each row from both the view list and the meeting's model list, so the save
        // writes the shortened transcript. No confirmation is asked.
        if (_meeting is null) return;
        var toRemove = Segments.Where(s => s.IsSelected).ToList();
        foreach (var segment in toRemove)
        {
            Segments.Remove(segment);
            _meeting.Segments.Remove(segment.Model);
        }
        SelectedSegmentCount = 0;
        await SaveSegmentEditsAsync();
    }

    [RelayCommand]
    private async Task MergeSelectedAsync()
    {
        if (_meeting is null) return;
        // Sorting by start time keeps the merged text in playback order whatever the click order.
        // E.g. selecting segments at 30 s, 10 s and 20 s joins their texts in the order 10, 20,
        // 30; the first segment keeps Start 10 and takes the End of the 30 s segment.
        var selected = Segments.Where(s => s.IsSelected).OrderBy(s => s.Start).ToList();
        // Fewer than two selected rows leave nothing to merge.
        if (selected.Count < 2) return;

        var first = selected[0];
        first.Text = string.Join(" ", selected.Select(s => s.Text));
        // The end is written to the model directly, while the text goes through the row view
        // model.
        first.Model.End = selected[^1].End;

        for (int i = 1; i < selected.Count; i++)
        {
            Segments.Remove(selected[i]);
            _meeting.Segments.Remove(selected[i].Model);
        }

        first.IsSelected = false;
        SelectedSegmentCount = 0;
        await SaveSegmentEditsAsync();
    }

    /// <summary>
    /// Hours appear only from one hour upward, e.g. 75 s gives "1:15" and 3725 s gives "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan ts)
    {
        return ts.TotalHours >= 1
            ? ts.ToString(@"h\:mm\:ss")
            : ts.ToString(@"m\:ss");
    }

    [RelayCommand]
    private async Task GenerateSummaryAsync()
    {
        // Returns silently when the transcript is empty or a run is already in progress.
        if (string.IsNullOrEmpty(TranscriptText) || IsSummarizing) return;

        // Without a license the user gets a status message and an upgrade request instead of a
        // run.
        if (!CanGenerateSummaryGate)
        {
            StatusText = Helpers.Loc.DetailAiLicenseRequired;
            MainViewModel.RequestUpgrade();
            return;
        }

        // Cloud-provider gate: first use requires opt-in acknowledgment.
        var provider = _settingsService.Settings.AiProvider;
        // For a non-local provider the warning appears once per provider family. Its flag is set
        // and settings are saved as soon as it shows, and the summary still proceeds in the same
        // call.
        if (!provider.IsLocal)
        {
            var hasSeen = provider.Type == AiProviderType.OpenAI
                ? _settingsService.Settings.HasSeenCloudAiWarningOpenAI
                : _settingsService.Settings.HasSeenCloudAiWarningAnthropic;
            if (!hasSeen)
            {
                CloudAiWarningText = string.Format(Helpers.Loc.DetailCloudWarningMsg, provider.DisplayName);
                ShowCloudAiWarning = true;
                if (provider.Type == AiProviderType.OpenAI)
                    _settingsService.Settings.HasSeenCloudAiWarningOpenAI = true;
                else
                    _settingsService.Settings.HasSeenCloudAiWarningAnthropic = true;
                // The settings save is not awaited, so the summary does not wait for the write.
                _ = _settingsService.SaveAsync();
            }
        }

        IsSummarizing = true;
        SummaryStatusText = null;
        // Created before the first await, so CancelSummary can stop the whole request.
        _summaryCts = new CancellationTokenSource();

        var progress = new Progress<string>(status =>
        {
            // Each status report is queued onto the UI dispatcher before it is shown.
            _dispatcherQueue.TryEnqueue(() => SummaryStatusText = status);
        });

        try
        {
            // The Auto label becomes null, which leaves the language to the summary service; any
            // other entry is passed by its display name.
            var language = SelectedSummaryLanguage == Helpers.Loc.DetailSummaryLangAuto ? null : SelectedSummaryLanguage;
            var result = await _aiSummary.GenerateSummaryAsync(
                TranscriptText,
                provider: provider,
                outputLanguage: language,
                progress: progress,
                ct: _summaryCts.Token);

            SummaryText = result.Summary;
            // The success message gets the seconds with one decimal, the model name and the
            // character count, e.g. 12.34 s shows as "12.3".
            SummaryStatusText = string.IsNullOrEmpty(result.Summary)
                ? Helpers.Loc.DetailSummaryEmpty
                : string.Format(Helpers.Loc.DetailSummaryCreated, result.GenerationDuration.TotalSeconds.ToString("F1"), result.ModelUsed, result.Summary.Length);

            // Save summary to meeting
            if (_meeting is not null)
            {
                // Only the summary field changes here, but the save writes the whole meeting.
                _meeting.Summary = result.Summary;
                await _meetingLibrary.SaveMeetingAsync(_meeting);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is matched first, HTTP failures next and everything else last, so each
            // case gets its own message.
            SummaryStatusText = Helpers.Loc.DetailSummaryCancelled;
        }
        catch (HttpRequestException ex)
        {
            SummaryStatusText = string.Format(Helpers.Loc.DetailConnectionError, ex.Message);
        }
        catch (Exception ex)
        {
            SummaryStatusText = string.Format(Helpers.Loc.TransError, ex.Message);
        }
        finally
        {
            // Whatever the outcome, the flag is reset and the token source is cleared, so another
            // run can start.
            IsSummarizing = false;
            _summaryCts?.Dispose();
            _summaryCts = null;
        }
    }

    [RelayCommand]
    private void CancelSummary()
    {
        // Only requests cancellation; the running call ends through its own catch and finally
        // blocks.
        _summaryCts?.Cancel();
    }

    [RelayCommand]
    private void CopySummary()
    {
        if (string.IsNullOrEmpty(SummaryText)) return;
        // The text goes to the system clipboard through a DataPackage.
        var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dp.SetText(SummaryText);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
        StatusText = Helpers.Loc.DetailSummaryCopied;
    }

    [RelayCommand]
    private void CopyTranscript()
    {
        if (string.IsNullOrEmpty(TranscriptText)) return;
        var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dp.SetText(TranscriptText);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
        StatusText = Helpers.Loc.DetailTranscriptCopied;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (_meeting is null) return;
        // Without a DeleteConfirmation handler, confirmed stays false and nothing is deleted.
        var confirmed = DeleteConfirmation is not null && await DeleteConfirmation(_meeting);
        if (!confirmed) return;

        await _meetingLibrary.DeleteMeetingAsync(_meeting.Id);
        // Navigation happens only after the delete completes; if the delete throws, the page
        // stays.
        GoBackRequested?.Invoke();
    }

    [RelayCommand]
    private void GoBack()
    {
        GoBackRequested?.Invoke();
    }

    [RelayCommand]
    private async Task RunDiarizationAsync()
    {
        // Needs a loaded meeting, audio that opened, and downloaded models; otherwise it returns
        // without a status message.
        if (_meeting is null || !HasAudio) return;
        if (!_diarizationService.AreModelsDownloaded)
        {
            return;
        }

        IsDiarizing = true;
        DiarizationProgress = 0;
        DiarizationIsIndeterminate = false;
        DiarizationStatus = Helpers.Loc.DiaAnalyzing;
        // Created before the first await, so CancelDiarization can stop the whole run.
        _diaCts = new CancellationTokenSource();

        // Save the chosen post-hoc speaker count
        _settingsService.Settings.DiarizationSpeakerCount = DiaPostHocSpeakerIndex;

        try
        {
            var clusteringStarted = false;
            // Once a report reaches 100 percent the bar switches to indeterminate "clustering"
            // mode. clusteringStarted stays true after that, so late or out-of-order percentage
            // reports cannot move the bar back.
            var progressReporter = new Progress<DiarizationProgress>(p => {
                _dispatcherQueue.TryEnqueue(() => {
                // Progress<T> already posts to the context it was created on, and the extra
                // TryEnqueue keeps the updates on this view model's dispatcher thread.
                // clusteringStarted is only read and written inside these queued callbacks, so it
                // needs no locking.
                if (p.Percentage >= 100 && !clusteringStarted)
                {
                    clusteringStarted = true;
                    DiarizationIsIndeterminate = true;
                    DiarizationStatus = Helpers.Loc.DiaClustering;
                }
                else if (!clusteringStarted)
                {
                    DiarizationProgress = p.Percentage;
                    DiarizationStatus = $"{Helpers.Loc.DiaAnalyzing} {p.Percentage:F0}%";
                }
                });
            });

            // AudioFilePath is set here because HasAudio can only be true after InitAudioPlayer
            // opened that path for this meeting.
            var diaSegments = await _diarizationService.DiarizeAsync(
                _meeting.AudioFilePath!,
                progressReporter,
                _diaCts.Token);

            // Merge speaker names into transcript segments
            _diarizationService.MergeSpeakersIntoSegments(_meeting.Segments, diaSegments);

            // After the merge, labels are read back from the model segments in order of first
            // appearance; a non-empty list also makes LoadSegments mark the rows as diarized and
            // reapply the SpeakerNames mapping.
            _meeting.Speakers = _meeting.Segments
                .Where(s => s.HasSpeaker)
                .Select(s => s.Speaker!)
                .Distinct()
                .ToList();

            // Refresh ViewModel segments — rebuilt from Meeting as opening it does
            LoadSegments(_meeting);

            // Save updated meeting
            await _meetingLibrary.SaveMeetingAsync(_meeting);

            // Reached only after the save succeeds; a failed save ends in the general catch
            // instead.
            DiarizationStatus = string.Format(Helpers.Loc.DiaSpeakersFound, _meeting.Speakers.Count);
        }
        catch (OperationCanceledException)
        {
            // The same text that CancelDiarization sets immediately.
            DiarizationStatus = Helpers.Loc.TransAborted;
        }
        catch (Exception ex)
        {
            DiarizationStatus = string.Format(Helpers.Loc.DiaFailed, ex.Message);
            // Only the general failure path writes to the log; cancellation does not.
            Helpers.AppLog.Write($"[DIARIZATION] Post-hoc error: {ex.Message}");
        }
        finally
        {
            IsDiarizing = false;
            _diaCts?.Dispose();
            _diaCts = null;
        }
    }

    [RelayCommand]
    private void CancelDiarization()
    {
        // Besides requesting cancellation, the flag and status are reset at once so the UI updates
        // without waiting; the run's finally block resets IsDiarizing again when it ends.
        _diaCts?.Cancel();
        IsDiarizing = false;
        DiarizationStatus = Helpers.Loc.TransAborted;
    }

    /// <summary>
    /// Each export command passes a file-type label, an extension and the exporter call to
    /// CheckAndExport; the boolean is false here and true for the plain variants.
    /// </summary>
    [RelayCommand]
    private Task ExportAsTxtAsync() => CheckAndExport(
        Helpers.Loc.ExportTextFile, ".txt",
        (m, path) => _exportService.ExportAsTxtAsync(m, path, false));

    [RelayCommand]
    private Task ExportAsDocxAsync() => CheckAndExport(
        Helpers.Loc.ExportWordDoc, ".docx",
        (m, path) => _exportService.ExportAsDocxAsync(m, path, false));

    [RelayCommand]
    private Task ExportAsPdfAsync() => CheckAndExport(
        Helpers.Loc.ExportPdfDoc, ".pdf",
        (m, path) => _exportService.ExportAsPdfAsync(m, path, false));

    /// <summary>Same exporters but skips summary + action items — for embedding into Word/Obsidian where the writer adds their own.</summary>
    [RelayCommand]
    private Task ExportAsTxtPlainAsync() => CheckAndExport(
        Helpers.Loc.ExportTextFile, ".txt",
        (m, path) => _exportService.ExportAsTxtAsync(m, path, true));

    [RelayCommand]
    private Task ExportAsDocxPlainAsync() => CheckAndExport(
        Helpers.Loc.ExportWordDoc, ".docx",
        (m, path) => _exportService.ExportAsDocxAsync(m, path, true));

    [RelayCommand]
    private Task ExportAsPdfPlainAsync() => CheckAndExport(
        Helpers.Loc.ExportPdfDoc, ".pdf",
        (m, path) => _exportService.ExportAsPdfAsync(m, path, true));

    /// <summary>
    /// The subtitle exporters take no plain flag.
    /// </summary>
    [RelayCommand]
    private Task ExportAsSrtAsync() => CheckAndExport(
        Helpers.Loc.ExportSrtSub, ".srt",
        (m, path) => _exportService.ExportAsSrtAsync(m, path));

    [RelayCommand]
    private Task ExportAsVttAsync() => CheckAndExport(
        Helpers.Loc.ExportVttSub, ".vtt",
        (m, path) => _exportService.ExportAsVttAsync(m, path));

    /// <summary>
    /// The license check runs before the picker opens, so an unlicensed user never sees the file
    /// dialog, and that path returns a completed task.
    /// </summary>
    private Task CheckAndExport(string typeName, string extension, Func<Meeting, string, Task> exportFunc)
    {
        if (!CanExport)
        {
            StatusText = Helpers.Loc.DetailExportLicense;
            MainViewModel.RequestUpgrade();
            return Task.CompletedTask;
        }

        return ExportWithPickerAsync(typeName, extension, exportFunc);
    }

    private async Task ExportWithPickerAsync(string typeName, string extension, Func<Meeting, string, Task> exportFunc)
    {
        if (_meeting is null) return;

        // Offers a single file type and suggests the meeting title as the file name.
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeChoices.Add(typeName, new List<string> { extension });
        picker.SuggestedFileName = _meeting.Title;

        // In a desktop WinUI app the picker has to be tied to a window handle before it is shown;
        // App.MainWindow supplies it.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        // A cancelled dialog returns null, and then nothing is written or reported.
        if (file is not null)
        {
            try
            {
                await exportFunc(_meeting, file.Path);
                // Shows the extension without the dot and in upper case, e.g. ".docx" becomes
                // "DOCX".
                StatusText = string.Format(Helpers.Loc.DetailExportedAs, extension.ToUpperInvariant().TrimStart('.'));
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Helpers.Loc.DetailExportError, ex.Message);
            }
        }
    }

    /// <summary>
    /// Stops the timer before disposing the player, and unhooks the license handler so the service
    /// no longer references this view model.
    /// </summary>
    public void Dispose()
    {
        _playbackTimer?.Stop();
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
        _licenseService.LicenseStateChanged -= _licenseChangedHandler;
        // Each token source is cancelled before it is disposed, so a running call is told to stop.
        _summaryCts?.Cancel();
        _summaryCts?.Dispose();
        _diaCts?.Cancel();
        _diaCts?.Dispose();
    }
}
