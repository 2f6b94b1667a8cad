/*
 * Runs one microphone recording session for the UI. It lists input devices, and starts recording
 * only after a trial check and a consent callback. While recording it marshals live transcript
 * segments, status text and audio levels onto the UI thread. On stop it transcribes the whole
 * recorded file, replaces the live transcript with that result and deletes the file. Save or copy
 * then uses that text. InitializeAsync must fill the device list before StartRecordingAsync can
 * run, and the token source, timers and recording path are shared between the start and stop
 * commands.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace MeetingScribe.ViewModels;

public partial class RecordViewModel : ObservableObject
{
    private readonly IAudioRecorderService _recorder;
    private readonly ILiveTranscriptionService _liveTranscription;
    private readonly ITranscriptionService _transcriptionService;
    private readonly IMeetingLibraryService _meetingLibrary;
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Captured on the constructing thread; every handler that may be called from a background
    /// thread posts its UI updates through this queue.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Cancels the live transcription task of the current recording; a new source is created for
    /// each recording.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Polls the recorder's elapsed time every 100 ms to refresh the duration display.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set only when the license imposes a recording cap; fires once to stop the recording at that
    /// cap.
    /// </summary>
    private DispatcherTimer? _trialLimitTimer;
    /// <summary>
    /// File path returned by the recorder on stop; it is cleared once the file is deleted.
    /// </summary>
    private string? _lastRecordingPath;

    [ObservableProperty]
    private ObservableCollection<AudioDeviceInfo> _availableMicrophones;

    [ObservableProperty]
    private AudioDeviceInfo? _selectedMicrophone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRecording), nameof(HasFinishedRecording))]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFinishedRecording))]
    private bool _hasStopped;

    public bool IsNotRecording => !IsRecording;
    /// <summary>
    /// True only after a stop while no new recording runs, so result actions show only between
    /// sessions.
    /// </summary>
    public bool HasFinishedRecording => HasStopped && !IsRecording;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingDurationText))]
    private TimeSpan _recordingDuration;

    /// <summary>
    /// Hours appear only from one hour on: 4 min 7 s gives "04:07", 65 min gives "01:05:00".
    /// </summary>
    public string RecordingDurationText => RecordingDuration.TotalHours >= 1
        ? RecordingDuration.ToString(@"hh\:mm\:ss")
        : RecordingDuration.ToString(@"mm\:ss");

    [ObservableProperty]
    private double _audioLevel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranscriptSegments))]
    private string _liveTranscriptText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusText))]
    private string? _statusText;

    public bool HasStatusText => !string.IsNullOrEmpty(StatusText);

    public ObservableCollection<TranscriptionSegment> LiveTranscriptSegments { get; } = [];

    /// <summary>
    /// Collection changes don't raise this property's notification, so the code raises it by hand
    /// after adding segments.
    /// </summary>
    public bool HasTranscriptSegments => LiveTranscriptSegments.Count > 0 || !string.IsNullOrEmpty(LiveTranscriptText);

    public RecordViewModel(IAudioRecorderService recorder, ILiveTranscriptionService liveTranscription, ITranscriptionService transcriptionService, IMeetingLibraryService meetingLibrary, ISettingsService settingsService, ILicenseService licenseService)
    {
        _recorder = recorder;
        _liveTranscription = liveTranscription;
        _transcriptionService = transcriptionService;
        _meetingLibrary = meetingLibrary;
        _settingsService = settingsService;
        _licenseService = licenseService;
        // GetForCurrentThread gives no queue on a thread without a dispatcher, so this view model
        // has to be built on the UI thread.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

        AvailableMicrophones = [];
        LiveTranscriptText = "";
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        // Skips enumeration once devices are listed; an empty result leaves the list empty, so the
        // next call enumerates again.
        if (AvailableMicrophones.Count > 0) return;

        // Device enumeration runs off the UI thread.
        var devices = await Task.Run(() => _recorder.GetInputDevices());
        AvailableMicrophones = new ObservableCollection<AudioDeviceInfo>(devices);
        // Picks the first device by default; with no devices it stays null and StartRecordingAsync
        // does nothing.
        SelectedMicrophone = AvailableMicrophones.FirstOrDefault();
    }

    /// <summary>
    /// Event raised to ask the UI for consent before recording.
    /// </summary>
    public event Func<Task<bool>>? RecordingConsentRequested;

    [RelayCommand]
    private async Task StartRecordingAsync()
    {
        if (IsRecording || SelectedMicrophone is null) return;

        // An expired trial blocks recording and asks the main view model to show the upgrade flow.
        if (_licenseService.CurrentState.IsTrialExpired)
        {
            StatusText = Loc.TransTrialExpired;
            MainViewModel.RequestUpgrade();
            return;
        }

        // With no consent handler attached, consent is treated as declined.
        if (RecordingConsentRequested is null || !await RecordingConsentRequested()) return;

        // Clears the previous session's transcript and status before a new one starts.
        LiveTranscriptSegments.Clear();
        LiveTranscriptText = "";
        HasStopped = false;
        StatusText = null;

        // Subscribes before Start so that level events raised from the start of capture are
        // handled.
        _recorder.AudioLevelChanged += OnAudioLevelChanged;
        _recorder.Start(SelectedMicrophone.DeviceIndex);

        IsRecording = true;
        IsPaused = false;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => RecordingDuration = _recorder.GetElapsed();
        _timer.Start();

        // Trial recording limit: stops recording at the hard cap
        int maxMinutes = FeatureGate.MaxTranscriptionMinutes(_licenseService.CurrentState.IsLicensed);
        // int.MaxValue means no cap. With a cap of 30, the timer fires after 30 minutes and stops
        // the recording.
        if (maxMinutes < int.MaxValue)
        {
            _trialLimitTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(maxMinutes) };
            _trialLimitTimer.Tick += async (_, _) =>
            {
                // Stops the timer first so the tick runs only once.
                _trialLimitTimer?.Stop();
                StatusText = string.Format(Loc.RecTrialLimit, maxMinutes);
                await StopRecordingCommand.ExecuteAsync(null);
            };
            _trialLimitTimer.Start();
        }

        _cts = new CancellationTokenSource();
        _liveTranscription.StatusChanged += OnLiveStatusChanged;
        _liveTranscription.SegmentReceived += OnSegmentReceived;

        // Runs live transcription in the background without awaiting it. Cancellation from
        // StopRecordingAsync is expected and ignored, and other errors are shown through the UI
        // thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await _liveTranscription.StartAsync(_recorder, _settingsService.Settings.DefaultLanguage, _cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _dispatcherQueue.TryEnqueue(() =>
                    StatusText = string.Format(Loc.RecLiveError, ex.Message));
            }
        });
    }

    [RelayCommand]
    private void PauseRecording()
    {
        if (!IsRecording) return;

        // One command toggles between pause and resume; it does nothing when no recording runs.
        if (IsPaused)
        {
            _recorder.Resume();
            IsPaused = false;
        }
        else
        {
            _recorder.Pause();
            IsPaused = true;
        }
    }

    [RelayCommand]
    private async Task StopRecordingAsync()
    {
        if (!IsRecording) return;

        // The token source of the recording being stopped. A recording started while this stop
        // still transcribes gets its own, which this stop leaves alone.
        var cts = _cts;
        // Cancels live transcription and unsubscribes, so later events from the live service no
        // longer reach this view model; errors here don't block the rest of the stop.
        try
        {
            _cts?.Cancel();
            _liveTranscription.StatusChanged -= OnLiveStatusChanged;
            _liveTranscription.SegmentReceived -= OnSegmentReceived;
        }
        catch { }

        // Both timers are stopped and dropped, so a pending trial cap can't stop a later
        // recording.
        _timer?.Stop();
        _timer = null;
        _trialLimitTimer?.Stop();
        _trialLimitTimer = null;
        _recorder.AudioLevelChanged -= OnAudioLevelChanged;

        try
        {
            // A failed stop only reports the error; the state flags below are still reset.
            _lastRecordingPath = _recorder.Stop();
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc.CommonStopError, ex.Message);
        }

        // Recording state is reset before the long transcription, so the UI leaves recording mode
        // at once.
        IsRecording = false;
        IsPaused = false;
        HasStopped = true;
        AudioLevel = 0;

        // Auto-transcribe the recorded file
        if (!string.IsNullOrEmpty(_lastRecordingPath) && File.Exists(_lastRecordingPath))
        {
            var fileInfo = new FileInfo(_lastRecordingPath);
            // Files under 1000 bytes count as too short to transcribe; the file and the token
            // source are released here too.
            if (fileInfo.Length < 1000) // Skip very short recordings
            {
                StatusText = Loc.RecTooShort;
                try { File.Delete(_lastRecordingPath); } catch { }
                _lastRecordingPath = null;
                cts?.Dispose();
                _cts = null;
                return;
            }

            // The finished file is transcribed in full, and that result replaces the live
            // transcript.
            StatusText = Loc.RecTranscribing;
            try
            {
                var progress = new Progress<TranscriptionProgress>(p =>
                {
                    // Progress callbacks may come from another thread, so the status update is
                    // queued to the UI thread.
                    _dispatcherQueue.TryEnqueue(() => StatusText = p.StatusText);
                });

                var result = await _transcriptionService.TranscribeAsync(
                    _lastRecordingPath,
                    _settingsService.Settings.DefaultModel,
                    _settingsService.Settings.DefaultLanguage,
                    _settingsService.Settings.RemoveFillerWords,
                    progress,
                    CancellationToken.None);

                LiveTranscriptText = result.FullText;
                LiveTranscriptSegments.Clear();
                foreach (var s in result.Segments)
                    LiveTranscriptSegments.Add(s);
                OnPropertyChanged(nameof(HasTranscriptSegments));
                // Reports how many segments the full transcription produced.
                StatusText = string.Format(Loc.RecComplete, result.Segments.Count);
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Loc.TransError, ex.Message);
            }
            finally
            {
                // Always delete the temp recording, even if transcription fails
                if (!string.IsNullOrEmpty(_lastRecordingPath))
                {
                    // The field is cleared before the file is deleted in the background, so no
                    // later code uses the deleted path.
                    var pathToDelete = _lastRecordingPath;
                    _lastRecordingPath = null;
                    _ = Task.Run(() => { try { File.Delete(pathToDelete); } catch { } });
                }
            }
        }

        // Disposes this stop's own source, but clears the field only when it still holds that
        // source, so a recording started meanwhile keeps its token.
        cts?.Dispose();
        if (ReferenceEquals(_cts, cts))
            _cts = null;
    }

    [RelayCommand]
    private async Task SaveRecordingAsync()
    {
        // Saves nothing until a transcript exists.
        if (string.IsNullOrEmpty(LiveTranscriptText)) return;

        // Guard: trial library limit
        int maxMeetings = FeatureGate.MaxLibraryMeetings(_licenseService.CurrentState.IsLicensed);
        // With a library limit of 5 and 5 meetings already stored, the save is refused and the
        // upgrade flow is requested.
        if (maxMeetings < int.MaxValue)
        {
            var existing = await _meetingLibrary.GetAllMeetingsAsync(MeetingSortOrder.DateDesc);
            if (existing.Count >= maxMeetings)
            {
                StatusText = string.Format(Loc.TransLibraryFull, maxMeetings);
                MainViewModel.RequestUpgrade();
                return;
            }
        }

        // The title contains the local date and time as day.month.year hours:minutes.
        var title = string.Format(Loc.RecRecordingTitle, DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        // The audio path is left empty because the recording file is deleted after transcription.
        var meeting = new Meeting
        {
            Title = title,
            Date = DateTime.Now,
            Duration = RecordingDuration,
            AudioFilePath = string.Empty,
            TranscriptText = LiveTranscriptText,
            Segments = [.. LiveTranscriptSegments],
            ModelUsed = _settingsService.Settings.DefaultModel,
            Language = _settingsService.Settings.DefaultLanguage,
        };

        await _meetingLibrary.SaveMeetingAsync(meeting);
        // Reported only after the library save completes; an exception from the save propagates to
        // the command.
        StatusText = Loc.RecSavedToLib;
    }

    [RelayCommand]
    private void CopyTranscript()
    {
        if (string.IsNullOrEmpty(LiveTranscriptText)) return;

        // Puts the transcript on the system clipboard as plain text.
        var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dp.SetText(LiveTranscriptText);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
    }

    private void OnAudioLevelChanged(float level)
    {
        // Level events may arrive on the recorder's thread, so the update is queued to the UI
        // thread.
        _dispatcherQueue.TryEnqueue(() => AudioLevel = level);
    }

    private void OnLiveStatusChanged(string status)
    {
        // Status messages from the live service are queued to the UI thread.
        _dispatcherQueue.TryEnqueue(() => StatusText = status);
    }

    private void OnSegmentReceived(TranscriptionSegment segment)
    {
        // Each segment adds a trailing space: "Hello" then "world" gives "Hello world ".
        _dispatcherQueue.TryEnqueue(() =>
        {
            LiveTranscriptSegments.Add(segment);
            LiveTranscriptText += (segment.Text + " ");
            OnPropertyChanged(nameof(HasTranscriptSegments));
        });
    }
}
