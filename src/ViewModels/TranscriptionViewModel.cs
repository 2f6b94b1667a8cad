/*
 * Runs the transcription screen. The user picks an audio or video file or enters a URL, chooses a
 * Whisper model, a language and speaker-labelling options, then starts a run. The run may download
 * the URL audio, checks trial limits, runs Whisper and diarization side by side, saves the result
 * to the meeting library and may request an AI summary. InitializeAsync restores the saved
 * options, and the change handlers write each option back to settings as soon as it changes.
 * Progress callbacks reach the UI through the DispatcherQueue captured in the constructor, so the
 * view model is expected to be created on a thread that has one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MeetingScribe.ViewModels;

public partial class TranscriptionViewModel : ObservableObject
{
    private readonly ITranscriptionService _transcriptionService;
    private readonly IGpuManagerService _gpuManager;
    private readonly ISettingsService _settingsService;
    private readonly IMeetingLibraryService _meetingLibrary;
    private readonly IUrlDownloadService _urlDownloadService;
    private readonly ILicenseService _licenseService;
    private readonly IDiarizationService _diarizationService;
    private readonly IAiSummaryService _aiSummary;
    /// <summary>
    /// Service progress callbacks can arrive off the UI thread, so each one enqueues its property
    /// updates here and bound properties change on the dispatcher thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Token source for the current transcription run, which covers URL download, Whisper,
    /// diarization and auto-summary. It is replaced at each start, disposed and nulled in the run's
    /// finally block, and cancelled by CancelTranscription.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the latest Whisper result, assigned as soon as Whisper returns and before speaker
    /// merging.
    /// </summary>
    private TranscriptionResult? _lastResult;
    /// <summary>
    /// Kept apart from _cts so that cancelling a model download never touches a running
    /// transcription, and the reverse.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Pairs each Whisper language code with a function that yields its localized name. Names are
    /// evaluated on demand, so they follow the current UI language. The UI works with display
    /// strings, and ResolveLanguageCode maps them back to codes. The "Auto" entry is the fallback
    /// everywhere.
    /// </summary>
    private static readonly (string Code, Func<string> Display)[] LanguageMap = new (string Code, Func<string> Display)[]
    {
        ("Auto", () => Helpers.Loc.TransLangAuto),
        ("en", () => Helpers.Loc.LangEn),
        ("de", () => Helpers.Loc.LangDe),
        ("fr", () => Helpers.Loc.LangFr),
        ("ar", () => Helpers.Loc.LangAr),
        ("ru", () => Helpers.Loc.LangRu),
        ("zh", () => Helpers.Loc.LangZh),
        ("hi", () => Helpers.Loc.LangHi),
        ("es", () => Helpers.Loc.LangEs),
        ("pt", () => Helpers.Loc.LangPt),
        ("ja", () => Helpers.Loc.LangJa),
        ("tr", () => Helpers.Loc.LangTr),
        ("ko", () => Helpers.Loc.LangKo),
        ("it", () => Helpers.Loc.LangIt),
        ("nl", () => Helpers.Loc.LangNl),
        ("pl", () => Helpers.Loc.LangPl),
        ("uk", () => Helpers.Loc.LangUk),
        ("sv", () => Helpers.Loc.LangSv),
        ("cs", () => Helpers.Loc.LangCs),
        ("da", () => Helpers.Loc.LangDa),
        ("fi", () => Helpers.Loc.LangFi),
        ("el", () => Helpers.Loc.LangEl),
        ("hu", () => Helpers.Loc.LangHu),
        ("ro", () => Helpers.Loc.LangRo),
        ("th", () => Helpers.Loc.LangTh),
        ("vi", () => Helpers.Loc.LangVi),
        ("id", () => Helpers.Loc.LangId),
        ("he", () => Helpers.Loc.LangHe),
        ("hr", () => Helpers.Loc.LangHr),
        ("bg", () => Helpers.Loc.LangBg),
    };

    /// <summary>
    /// 0 selects file mode and 1 selects URL mode. For any other value both flags are false, and
    /// CanStartTranscription then checks UrlInput.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFileMode), nameof(IsUrlMode))]
    [NotifyCanExecuteChangedFor(nameof(StartTranscriptionCommand))]
    private int _sourceModeIndex;

    public bool IsFileMode => SourceModeIndex == 0;
    public bool IsUrlMode => SourceModeIndex == 1;

    /// <summary>
    /// Reverts to file mode when the license does not allow URL download. Setting SourceModeIndex
    /// here re-enters this handler with 0, which does nothing more.
    /// </summary>
    partial void OnSourceModeIndexChanged(int value)
    {
        if (value == 1 && !Helpers.FeatureGate.CanUseUrlDownload(_licenseService.CurrentState.IsLicensed))
        {
            SourceModeIndex = 0;
            StatusText = Helpers.Loc.TransUrlLicenseRequired;
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTranscriptionCommand))]
    private string? _selectedFilePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileDescription))]
    private string? _selectedFileName;

    /// <summary>
    /// Falls back to localized text, which is why RefreshLocalized raises this property again.
    /// </summary>
    public string FileDescription => SelectedFileName ?? Helpers.Loc.TransNoFile;

    /// <summary>
    /// Re-reads every locale-dependent value after a UI language change. The code of the current
    /// selection is resolved first, then the language list is rebuilt and the same code is
    /// reselected, with Auto when nothing matches. Being async void, callers cannot await it, and
    /// the lists are rebuilt only after the model refresh completes.
    /// </summary>
    public async void RefreshLocalized()
    {
        OnPropertyChanged(nameof(FileDescription));
        OnPropertyChanged(nameof(IsAdvancedMode));
        await RefreshModelListAsync();
        // Rebuild language list with current locale
        var savedCode = ResolveLanguageCode(SelectedLanguage);
        AvailableLanguages = BuildLanguageList();
        var match = LanguageMap.FirstOrDefault(l => l.Code == savedCode);
        SelectedLanguage = match.Display?.Invoke() ?? Helpers.Loc.TransLangAuto;
        // Refresh speaker count options
        var savedSpeakerIdx = SelectedSpeakerCountIndex;
        SpeakerCountOptions = new[] { Helpers.Loc.DiaSpeakerCountAuto, "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
        // Going through -1 raises a change even when the index is unchanged, so the ComboBox
        // reselects its entry from the new array. The change handler ignores -1, so settings are
        // not overwritten.
        SelectedSpeakerCountIndex = -1; // force re-trigger
        SelectedSpeakerCountIndex = savedSpeakerIdx < 0 ? 0 : savedSpeakerIdx;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTranscriptionCommand))]
    private string? _urlInput;

    [ObservableProperty]
    private IReadOnlyList<string> _availableModelNames;

    /// <summary>
    /// Holds the model's ComboBoxText, not its Name. GetSelectedModel and StartTranscriptionAsync
    /// map the text back to a model.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTranscriptionCommand))]
    [NotifyPropertyChangedFor(nameof(ShowCpuWarning))]
    [NotifyPropertyChangedFor(nameof(IsSelectedModelDownloaded))]
    [NotifyPropertyChangedFor(nameof(IsSelectedModelNotDownloaded))]
    [NotifyPropertyChangedFor(nameof(SelectedModelSizeText))]
    private string? _selectedModelName;

    /// <summary>
    /// Re-evaluated on every read. It is true only without CUDA and when the display text contains
    /// "Large" or "Medium" in any letter case.
    /// </summary>
    public bool ShowCpuWarning =>
        !_gpuManager.IsCudaAvailable() &&
        SelectedModelName is not null &&
        (SelectedModelName.Contains("Large", StringComparison.OrdinalIgnoreCase) ||
         SelectedModelName.Contains("Medium", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both flags are false when no model matches, so neither the download UI nor the delete UI
    /// applies.
    /// </summary>
    public bool IsSelectedModelDownloaded => GetSelectedModel()?.IsDownloaded == true;
    public bool IsSelectedModelNotDownloaded => GetSelectedModel()?.IsDownloaded == false;
    public string SelectedModelSizeText => GetSelectedModel()?.SizeText ?? "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotDownloading))]
    private bool _isDownloadingModel;
    public bool IsNotDownloading => !IsDownloadingModel;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string? _downloadProgressText;

    [ObservableProperty]
    private IReadOnlyList<string> _availableLanguages;

    [ObservableProperty]
    private string? _selectedLanguage;

    [ObservableProperty]
    private bool _removeFillerWords;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDiaModelWarning), nameof(ShowDiaOptions))]
    private bool _enableDiarization;

    public bool ShowDiaOptions => EnableDiarization;

    [ObservableProperty]
    private IReadOnlyList<string> _speakerCountOptions;

    /// <summary>
    /// Index 0 is Auto and 1 to 10 are explicit speaker counts, matching the positions in
    /// SpeakerCountOptions. -1 appears only briefly, to force a notification.
    /// </summary>
    [ObservableProperty]
    private int _selectedSpeakerCountIndex;

    /// <summary>
    /// Uses a 0–100 scale, while settings store the fraction: 75 on the slider is saved as 0.75.
    /// </summary>
    [ObservableProperty]
    private double _diaThresholdSlider;

    /// <summary>
    /// Hand-raised from OnDiaThresholdSliderChanged, because it is computed. For example, 80
    /// becomes "0.80".
    /// </summary>
    public string DiaThresholdText => $"{DiaThresholdSlider / 100.0:F2}";

    [RelayCommand]
    private void ResetDiaThreshold() => DiaThresholdSlider = DefaultThreshold;

    private const double DefaultThreshold = 75.0; // 0.75

    /// <summary>
    /// Read straight from the service without automatic notification, so InitializeAsync raises it
    /// explicitly.
    /// </summary>
    public bool IsDiaModelDownloaded => _diarizationService.AreModelsDownloaded;
    public bool ShowDiaModelWarning => EnableDiarization && !_diarizationService.AreModelsDownloaded;

    public bool IsTrialMode => !_licenseService.CurrentState.IsLicensed;
    public bool IsAdvancedMode => _settingsService.Settings.AdvancedMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartTranscription))]
    [NotifyCanExecuteChangedFor(nameof(StartTranscriptionCommand))]
    private bool _isTranscribing;

    [ObservableProperty]
    private bool _isTranscribingIndeterminate;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusText))]
    private string? _statusText;

    public bool HasStatusText => !string.IsNullOrEmpty(StatusText);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private string? _transcriptionText;

    public bool HasResult => !string.IsNullOrEmpty(TranscriptionText);

    /// <summary>
    /// Serves as the start command's CanExecute. The attributes on IsTranscribing,
    /// SelectedModelName, SelectedFilePath, UrlInput and SourceModeIndex re-query it. In URL mode
    /// the file path is ignored, and in file mode the URL is ignored.
    /// </summary>
    public bool CanStartTranscription =>
        !IsTranscribing &&
        SelectedModelName is not null &&
        (IsFileMode
            ? SelectedFilePath is not null
            : !string.IsNullOrWhiteSpace(UrlInput));

    /// <summary>
    /// Assigns backing fields rather than properties, so no change handler runs and nothing is
    /// written to settings during construction.
    /// </summary>
    public TranscriptionViewModel(ITranscriptionService transcriptionService, IGpuManagerService gpuManager, ISettingsService settingsService, IMeetingLibraryService meetingLibrary, IUrlDownloadService urlDownloadService, ILicenseService licenseService, IDiarizationService diarizationService, IAiSummaryService aiSummary)
    {
        _transcriptionService = transcriptionService;
        _gpuManager = gpuManager;
        _settingsService = settingsService;
        _meetingLibrary = meetingLibrary;
        _urlDownloadService = urlDownloadService;
        _licenseService = licenseService;
        _diarizationService = diarizationService;
        _aiSummary = aiSummary;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        _availableModelNames = [];
        _availableLanguages = BuildLanguageList();
        _selectedLanguage = Helpers.Loc.TransLangAuto;
        _speakerCountOptions = new[] { Helpers.Loc.DiaSpeakerCountAuto, "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
        _diaThresholdSlider = DefaultThreshold;
        _progressText = "";
    }

    /// <summary>
    /// Fills the model list and picks a model: first the name saved in settings, then the GPU
    /// recommendation, then the first available model. It then restores language, filler words and
    /// diarization options. Property setters are used here, so each changed value is also saved
    /// back through its handler.
    /// </summary>
    [RelayCommand]
    private async Task InitializeAsync()
    {
        var models = await _transcriptionService.GetAvailableModelsAsync();
        AvailableModelNames = models.Select(m => m.ComboBoxText).ToList();

        // Restore last used model, fallback to recommended
        var defaultName = _settingsService.Settings.DefaultModel;
        var saved = models.FirstOrDefault(m => m.Name == defaultName);

        if (saved is null)
        {
            var gpu = _gpuManager.GpuInfo;
            if (!gpu.IsAvailable)
            {
                // GPU detection runs only when the cached info reports no GPU.
                gpu = await _gpuManager.DetectGpuAsync();
            }
            saved = gpu.RecommendedModel;
        }

        // The GPU path can still yield null, so the first listed model is used. With an empty list
        // SelectedModelName becomes null and the start command stays disabled.
        if (saved is null) saved = models.FirstOrDefault();
        SelectedModelName = saved?.ComboBoxText;

        // Restore language preference
        var savedLangCode = _settingsService.Settings.DefaultLanguage;
        // An unknown or missing code returns the default tuple, whose Display is null, so the ?.
        // chain falls back to Auto.
        var langEntry = LanguageMap.FirstOrDefault(l =>
            l.Code.Equals(savedLangCode, StringComparison.OrdinalIgnoreCase));
        SelectedLanguage = langEntry.Display?.Invoke() ?? Helpers.Loc.TransLangAuto;

        RemoveFillerWords = _settingsService.Settings.RemoveFillerWords;

        // Restore diarization settings
        EnableDiarization = _settingsService.Settings.EnableDiarization;
        OnPropertyChanged(nameof(IsDiaModelDownloaded));
        // The -1 step forces a change notification even when the saved index equals the current
        // one.
        SelectedSpeakerCountIndex = -1; // force re-trigger by resetting first
        SelectedSpeakerCountIndex = _settingsService.Settings.DiarizationSpeakerCount;
        var savedThreshold = _settingsService.Settings.DiarizationThreshold;
        // A stored value of 0 or less counts as unset. For example, 0.6 becomes 60 on the slider,
        // while 0 becomes 75.
        DiaThresholdSlider = savedThreshold > 0 ? savedThreshold * 100.0 : DefaultThreshold;
    }

    private static IReadOnlyList<string> BuildLanguageList() =>
        LanguageMap.Select(l => l.Display!()).ToList();

    /// <summary>
    /// Maps a display name to its code by comparing against names rendered in the current locale.
    /// Null, empty or unmatched names give "Auto"; an unmatched name hits the default tuple, whose
    /// Code is null.
    /// </summary>
    private static string ResolveLanguageCode(string? displayName)
    {
        if (string.IsNullOrEmpty(displayName))
            return "Auto";

        var entry = LanguageMap.FirstOrDefault(l => l.Display!() == displayName);
        return entry.Code ?? "Auto";
    }

    /// <summary>
    /// Searches the static WhisperModelInfo.AllModels, not the service's list. An entry matches on
    /// exact ComboBoxText or when the selection contains its DisplayNameKey, and when several
    /// entries match, the first in AllModels wins.
    /// </summary>
    private WhisperModelInfo? GetSelectedModel()
    {
        if (SelectedModelName is null) return null;
        return WhisperModelInfo.AllModels.FirstOrDefault(m =>
            m.ComboBoxText == SelectedModelName || SelectedModelName.Contains(m.DisplayNameKey));
    }

    [RelayCommand]
    private async Task DownloadModelAsync()
    {
        var model = GetSelectedModel();
        if (model is null || model.IsDownloaded) return;

        IsDownloadingModel = true;
        DownloadProgress = 0;
        DownloadProgressText = Helpers.Loc.ModelDownloading;

        // Releases any earlier source before a new download takes its place.
        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();

        var progress = new Progress<double>(mb =>
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                var pct = Math.Min(100, mb / model.SizeMb * 100);
                DownloadProgress = pct;
                DownloadProgressText = $"{mb:F0} / {model.SizeMb} MB ({pct:F0}%)";
            });
        });

        try
        {
            await _transcriptionService.DownloadModelAsync(model.Name, progress, _downloadCts.Token);
            // Marks the shared model object as downloaded, then refreshes the list so the entries
            // reflect the new state.
            model.IsDownloaded = true;
            DownloadProgressText = Helpers.Loc.ModelDownloadDone;
            await RefreshModelListAsync();
        }
        catch (OperationCanceledException)
        {
            DownloadProgressText = Helpers.Loc.ModelDownloadCancelled;
        }
        catch (Exception ex)
        {
            DownloadProgressText = string.Format(Helpers.Loc.ModelDownloadError, ex.Message);
        }
        finally
        {
            IsDownloadingModel = false;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        // Null when no download is running, so the call is then a no-op.
        _downloadCts?.Cancel();
    }

    [RelayCommand]
    private async Task DeleteModelAsync()
    {
        var model = GetSelectedModel();
        if (model is null || !model.IsDownloaded) return;
        try
        {
            _transcriptionService.DeleteModel(model.Name);
            model.IsDownloaded = false;
            StatusText = Helpers.Loc.ModelDeleted;
            await RefreshModelListAsync();
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Helpers.Loc.ModelDeleteError, ex.Message);
        }
    }

    /// <summary>
    /// Keeps the selected model's Name before replacing the list, because ComboBoxText can change
    /// with download state or locale. It reselects by Name, else the first model, else null for an
    /// empty list.
    /// </summary>
    private async Task RefreshModelListAsync()
    {
        var models = await _transcriptionService.GetAvailableModelsAsync();
        var previousName = GetSelectedModel()?.Name;
        AvailableModelNames = models.Select(m => m.ComboBoxText).ToList();
        var restored = models.FirstOrDefault(m => m.Name == previousName) ?? models.FirstOrDefault();
        SelectedModelName = restored?.ComboBoxText;
    }

    [RelayCommand]
    private async Task SelectFileAsync()
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".mp3");
        picker.FileTypeFilter.Add(".wav");
        picker.FileTypeFilter.Add(".m4a");
        picker.FileTypeFilter.Add(".flac");
        picker.FileTypeFilter.Add(".ogg");
        picker.FileTypeFilter.Add(".wma");
        picker.FileTypeFilter.Add(".mp4");
        picker.FileTypeFilter.Add(".mkv");
        picker.FileTypeFilter.Add(".avi");
        picker.FileTypeFilter.Add(".webm");

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            SelectedFilePath = file.Path;
            SelectedFileName = file.Name;
        }
    }

    /// <summary>
    /// This handler and the three below persist each option as soon as it changes.
    /// </summary>
    partial void OnRemoveFillerWordsChanged(bool value)
    {
        _settingsService.Settings.RemoveFillerWords = value;
        _settingsService.SaveAsync();
    }

    partial void OnEnableDiarizationChanged(bool value)
    {
        _settingsService.Settings.EnableDiarization = value;
        _settingsService.SaveAsync();
    }

    partial void OnSelectedSpeakerCountIndexChanged(int value)
    {
        // Skips the transient -1 used to force notifications.
        if (value < 0) return;
        _settingsService.Settings.DiarizationSpeakerCount = value;
        _settingsService.SaveAsync();
    }

    partial void OnDiaThresholdSliderChanged(double value)
    {
        // Stores the fraction and raises DiaThresholdText, which has no generated notification.
        _settingsService.Settings.DiarizationThreshold = value / 100.0;
        OnPropertyChanged(nameof(DiaThresholdText));
        _settingsService.SaveAsync();
    }

    /// <summary>
    /// Downloads URL audio when in URL mode, applies trial checks, then starts Whisper and
    /// diarization together. Whisper's result is awaited first, then speaker labels are merged in,
    /// and the result is shown, saved and optionally summarized. Early exits before the main try
    /// reset IsTranscribing themselves; the token source they leave behind is disposed at the next
    /// start.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartTranscription))]
    private async Task StartTranscriptionAsync()
    {
        if (SelectedModelName is null) return;

        // Matches on exact ComboBoxText, then on DisplayName contained in the selection, using the
        // service's list so model.Name is the name the service expects.
        var models = await _transcriptionService.GetAvailableModelsAsync();
        var model = models.FirstOrDefault(m => m.ComboBoxText == SelectedModelName)
                    ?? models.FirstOrDefault(m => SelectedModelName?.Contains(m.DisplayName) == true);
        IsTranscribing = true;
        TranscriptionText = null;
        StatusText = null;
        Progress = 0;

        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // URL mode: download first
        if (IsUrlMode && !string.IsNullOrWhiteSpace(UrlInput))
        {
            try
            {
                // URL download fills at most 30% of the bar: 100% downloaded gives 30.
                var downloadProgress = new Progress<UrlDownloadProgress>(p =>
                {
                    _dispatcherQueue.TryEnqueue(() =>
                    {
                        Progress = p.Percentage * 0.3;
                        ProgressText = p.StatusText;
                    });
                });

                var downloadedFile = await _urlDownloadService.DownloadAudioAsync(UrlInput, downloadProgress, _cts.Token);
                // The downloaded file replaces the selection, so the later steps and the library
                // title treat it like a picked file.
                SelectedFilePath = downloadedFile;
                SelectedFileName = Path.GetFileName(downloadedFile);
            }
            catch (OperationCanceledException)
            {
                StatusText = Helpers.Loc.TransCancelled;
                IsTranscribing = false;
                return;
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Helpers.Loc.TransDownloadError, ex.Message);
                IsTranscribing = false;
                return;
            }
        }

        // Ends quietly, without status text, when there is no file or no model matched the
        // selection.
        if (SelectedFilePath is null || model is null)
        {
            IsTranscribing = false;
            return;
        }

        // Trial limit checks
        var maxMinutes = Helpers.FeatureGate.MaxTranscriptionMinutes(_licenseService.CurrentState.IsLicensed);
        // int.MaxValue means unlimited. Only limited licenses are checked for an expired trial,
        // and such users are sent to the upgrade prompt.
        if (maxMinutes < int.MaxValue && _licenseService.CurrentState.IsTrialExpired)
        {
            StatusText = Helpers.Loc.TransTrialExpired;
            IsTranscribing = false;
            MainViewModel.RequestUpgrade();
            return;
        }
        if (maxMinutes < int.MaxValue)
        {
            try
            {
                // The duration check opens the file with NAudio. If opening or reading fails, the
                // empty catch skips the check and transcription goes ahead.
                using var checkReader = new NAudio.Wave.AudioFileReader(SelectedFilePath);
                if (checkReader.TotalTime.TotalMinutes > maxMinutes)
                {
                    StatusText = string.Format(Helpers.Loc.TransTrialDurationLimit, maxMinutes);
                    IsTranscribing = false;
                    MainViewModel.RequestUpgrade();
                    return;
                }
            }
            catch { }
        }

        // Snapshot taken once and captured by the progress closure, so toggling the option mid-run
        // does not change how progress is shown.
        var runDiarization = EnableDiarization && _diarizationService.AreModelsDownloaded && SelectedFilePath is not null;
        // Captured by the progress closure. Once set, Whisper updates still queued on the
        // dispatcher no longer overwrite the diarization display.
        var whisperDone = false;
        double lastDiaCallbackPct = 0;

        // Whisper owns the full bar when it runs alone. With diarization it writes only a tenth of
        // its percentage: 50% gives 5.
        var whisperProgress = new Progress<TranscriptionProgress>(p =>
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                if (runDiarization)
                {
                    if (!whisperDone)
                    {
                        Progress = p.Percentage * 0.1;
                        ProgressText = p.StatusText;
                    }
                }
                else
                {
                    Progress = p.Percentage;
                    ProgressText = p.StatusText;
                }
            });
        });

            try
            {
                // Whisper is started without awaiting, so diarization, started next, runs
                // alongside it on the same token.
                var languageCode = ResolveLanguageCode(SelectedLanguage);

                // Start Whisper immediately
                var whisperTask = _transcriptionService.TranscribeAsync(
                    SelectedFilePath, model.Name, languageCode,
                    RemoveFillerWords, whisperProgress, _cts.Token);

                Task<IReadOnlyList<SpeakerSegment>>? diaTask = null;
                if (runDiarization)
                {
                    // Only records the last percentage, and the bar is not moved from here.
                    var diaProgress = new Progress<DiarizationProgress>(p =>
                    {
                        lastDiaCallbackPct = p.Percentage;
                        // Background progress updates are suppressed — the bar goes indeterminate once
                        // Whisper finishes while diarization is still running
                    });

                    diaTask = _diarizationService.DiarizeAsync(SelectedFilePath, diaProgress, _cts.Token);
                }

                // Whisper is awaited first. Its failure or cancellation goes straight to the outer
                // handlers.
                var result = await whisperTask;
                _lastResult = result;
                whisperDone = true;

                // A diarization failure is logged and swallowed here, so the Whisper transcript is
                // still shown and saved, just without speaker labels. Cancellation during this
                // await goes on to the outer handler, so the run is reported as aborted.
                if (diaTask is not null)
                {
                    // Diarization may already be done. If not, the bar switches to indeterminate
                    // with the analyzing text until it finishes.
                    if (!diaTask.IsCompleted)
                    {
                        Progress = 0;
                        ProgressText = Helpers.Loc.DiaAnalyzing;
                        IsTranscribingIndeterminate = true;
                    }

                    try
                    {
                        var diaSegments = await diaTask;
                            // Cleared on both the success and the failure path, so the bar never
                            // stays indeterminate.
                            IsTranscribingIndeterminate = false;
                        Helpers.AppLog.Write($"[DIARIZATION] Got {diaSegments.Count} speaker segments, merging...");
                        _diarizationService.MergeSpeakersIntoSegments(result.Segments.ToList(), diaSegments);
                    }
                    catch (Exception diaEx)
                    {
                            IsTranscribingIndeterminate = false;
                        // Cancellation is rethrown so the run reports as aborted. Any other
                        // diarization error is only logged.
                        if (diaEx is OperationCanceledException) throw;
                        Helpers.AppLog.Write($"[DIARIZATION] Error: {diaEx.GetType().Name}: {diaEx.Message}");
                        Helpers.AppLog.Write($"[DIARIZATION] StackTrace: {diaEx.StackTrace}");
                    }
                }

                TranscriptionText = result.FullText;
                // Returns null when the trial library is full; the status already says so.
                var saved = await SaveToLibraryAsync(result);
                // A full trial library keeps its status text instead of the completion message.
                if (saved is not null) StatusText = string.Format(Helpers.Loc.TransComplete, result.Segments.Count, result.Duration.ToString(@"hh\:mm\:ss"));
                // Auto-summary: a failure is added to the status; the saved transcript stays as it is.
                if (saved is not null && _settingsService.Settings.AiProvider.AutoSummarize
                    && Helpers.FeatureGate.CanUseAiSummary(_licenseService.CurrentState.IsLicensed))
                {
                    try
                    {
                        // The summary service's progress text goes to the status line through the
                        // dispatcher.
                        var summaryProgress = new Progress<string>(s => _dispatcherQueue.TryEnqueue(() => ProgressText = s));
                        // A null response leaves Summary null. The meeting is saved a second time
                        // to store the summary. Cancelling here raises OperationCanceledException,
                        // which the catch(Exception) below also catches, so it is appended to the
                        // status instead of aborting the run.
                        saved.Summary = (await _aiSummary.GenerateSummaryAsync(saved.TranscriptText,
                            provider: _settingsService.Settings.AiProvider, outputLanguage: null, progress: summaryProgress, ct: _cts.Token))?.Summary;
                        await _meetingLibrary.SaveMeetingAsync(saved);
                    }
                    catch (Exception ex)
                    {
                        StatusText += " — " + string.Format(Helpers.Loc.TransError, ex.Message);
                    }
                }
            }
        catch (OperationCanceledException)
        {
            StatusText = Helpers.Loc.TransAborted;
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Helpers.Loc.TransError, ex.Message);
        }
        finally
        {
            // Reached only by paths that entered the main try: it clears the busy flag and
            // releases this run's token source.
            IsTranscribing = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelTranscription()
    {
        // Cancels whatever stage uses _cts: URL download, Whisper, diarization or the summary
        // request.
        _cts?.Cancel();
    }

    [RelayCommand]
    private void CopyToClipboard()
    {
        // Copies the shown transcript as plain text, and does nothing when it is empty.
        if (string.IsNullOrEmpty(TranscriptionText)) return;

        var package = new DataPackage();
        package.SetText(TranscriptionText);
        Clipboard.SetContent(package);
    }

    [RelayCommand]
    private async Task SaveAsAsync()
    {
        // Writes TranscriptionText to the chosen file as it stands. The suggested name is the
        // source file name without its extension.
        if (string.IsNullOrEmpty(TranscriptionText)) return;

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };

        picker.FileTypeChoices.Add(Helpers.Loc.ExportTextFile, [".txt"]);
        picker.FileTypeChoices.Add(Helpers.Loc.ExportSrtSub, [".srt"]);
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(SelectedFileName ?? "transkription");

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        if (file is not null)
        {
            await FileIO.WriteTextAsync(file, TranscriptionText);
        }
    }

    /// <summary>
    /// For limited licenses it counts the existing meetings first: with a limit of 5 and 5 stored,
    /// it sets the status and returns null. Otherwise it builds a meeting titled after the source
    /// file and stores it with a copy of the segments.
    /// </summary>
    private async Task<Meeting?> SaveToLibraryAsync(TranscriptionResult result)
    {
        // Trial library limit
        var maxMeetings = Helpers.FeatureGate.MaxLibraryMeetings(_licenseService.CurrentState.IsLicensed);
        if (maxMeetings < int.MaxValue)
        {
            var existing = await _meetingLibrary.GetAllMeetingsAsync(MeetingSortOrder.DateDesc);
            if (existing.Count >= maxMeetings)
            {
                StatusText = string.Format(Helpers.Loc.TransLibraryFull, maxMeetings);
                return null;
            }
        }

        var meeting = new Meeting
        {
            Title = Path.GetFileNameWithoutExtension(SelectedFileName ?? Helpers.Loc.TransDefaultTitle),
            Date = DateTime.Now,
            Duration = result.Duration,
            AudioFilePath = SelectedFilePath,
            TranscriptText = result.FullText,
            Segments = result.Segments.ToList(),
            ModelUsed = result.ModelName,
            Language = result.DetectedLanguage,
        };

        await _meetingLibrary.SaveMeetingAsync(meeting);
        return meeting;
    }
}
