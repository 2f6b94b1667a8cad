/*
 * Backs a settings page by copying the persisted settings object into observable properties for
 * binding and copying them back on save. InitializeAsync has to run first: it fills every property
 * while _isLoading is true, so the change handlers below skip saving during the load. After that,
 * changes to theme, app language, model, transcription language, GPU use and advanced mode each
 * start a save without awaiting it. That save copies every property back, not just the changed
 * one. AI fields, the diarization flag and the yt-dlp path get no save in their own change
 * handlers here; the AI save command or the next save writes them. The class also downloads and
 * deletes the diarization models, reporting progress on the UI thread and allowing cancellation.
 */
using System.IO;
using Windows.Storage.Pickers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Helpers;
using MeetingScribe.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using MeetingScribe.Models;

namespace MeetingScribe.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IGpuManagerService _gpuManager;
    private readonly ITranscriptionService _transcriptionService;
    private readonly IDiarizationService _diarizationService;
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Starts true so property assignments made before InitializeAsync finishes never trigger a
    /// save.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Exists only while a diarization download runs; the download's finally block disposes it and
    /// resets it to null.
    /// </summary>
    private CancellationTokenSource? _diaDownloadCts;
    private readonly ILicenseService _licenseService;

    // App language dropdown: index 0 = "en", 1 = "de", 2 = "ru"; any other
    // stored language binds to English (index 0).
    [ObservableProperty] private int _appLanguageIndex;

    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private string _outputFolder;
    [ObservableProperty] private IReadOnlyList<string> _availableModelNames;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowCpuWarning))] private string? _defaultModelName;
    [ObservableProperty] private IReadOnlyList<string> _availableLanguages;
    [ObservableProperty] private string? _defaultLanguage;
    [ObservableProperty] private bool _useGpu;
    [ObservableProperty] private string _gpuStatusText;
    /// <summary>
    /// Raised again only when DefaultModelName changes, so a later change in GPU availability shows
    /// up only after the next model change. For example, "Medium (...)" with no GPU available gives
    /// true, and "Base" gives false.
    /// </summary>
    public bool ShowCpuWarning => !_gpuManager.IsCudaAvailable()
                                   && DefaultModelName != null
                                   && (DefaultModelName.Contains("Large", StringComparison.OrdinalIgnoreCase)
                                       || DefaultModelName.Contains("Medium", StringComparison.OrdinalIgnoreCase));
    [ObservableProperty] private string _gpuName;
    [ObservableProperty] private string _vramText;

    // AI Settings
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowApiKey))][NotifyPropertyChangedFor(nameof(ShowLocalUrl))][NotifyPropertyChangedFor(nameof(IsCloudProvider))][NotifyPropertyChangedFor(nameof(IsLocalProvider))][NotifyPropertyChangedFor(nameof(AiProviderDescription))]
    private int _aiProviderIndex;
    [ObservableProperty] private string? _aiApiKey;
    [ObservableProperty] private string? _aiBaseUrl;
    [ObservableProperty] private string? _aiModel;
    [ObservableProperty] private bool _autoSummarize;
    [ObservableProperty] private string? _ytDlpPath;

    // Advanced Mode
    [ObservableProperty] private bool _advancedMode;

    // Speaker Diarization
    [ObservableProperty] private bool _enableDiarization;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsDiaModelNotDownloaded))] private bool _isDiaModelDownloaded;
    public bool IsDiaModelNotDownloaded => !IsDiaModelDownloaded;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsDiaNotDownloading))] private bool _isDiaDownloading;
    public bool IsDiaNotDownloading => !IsDiaDownloading;
    [ObservableProperty] private double _diaDownloadProgress;
    [ObservableProperty] private string? _diaDownloadStatus;
    /// <summary>
    /// The provider index follows the enum order used in InitializeAsync and SaveSettingsAsync, so
    /// these thresholds split the list into two local entries and two cloud entries.
    /// </summary>
    public bool ShowApiKey => AiProviderIndex >= 2; // 2=OpenAI, 3=Anthropic
    public bool ShowLocalUrl => AiProviderIndex <= 1; // 0=Ollama, 1=LM Studio
    public bool IsCloudProvider => AiProviderIndex >= 2; // 2=OpenAI, 3=Anthropic
    public bool IsLocalProvider => AiProviderIndex <= 1; // 0=Ollama, 1=LM Studio
    /// <summary>
    /// Indexes outside 0 to 3 give an empty description rather than throwing.
    /// </summary>
    public string AiProviderDescription => AiProviderIndex switch
    {
        0 => Loc.AiProviderOllamaDesc,
        1 => Loc.AiProviderLmStudioDesc,
        2 => Loc.AiProviderOpenAiDesc,
        3 => Loc.AiProviderAnthropicDesc,
        _ => "",
    };

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsTrialMode))]
    private bool _isLicensed;
    public bool IsTrialMode => !IsLicensed;

    /// <summary>
    /// Holds the model list in the same order as AvailableModelNames, which SaveSettingsAsync
    /// relies on to map a combo box entry back to a model.
    /// </summary>
    private IReadOnlyList<WhisperModelInfo> _models = Array.Empty<WhisperModelInfo>();

    public SettingsViewModel(ISettingsService settingsService, IGpuManagerService gpuManager,
                              ITranscriptionService transcriptionService, IDiarizationService diarizationService,
                              ILicenseService licenseService)
    {
        _settingsService = settingsService;
        _gpuManager = gpuManager;
        _transcriptionService = transcriptionService;
        _diarizationService = diarizationService;
        _licenseService = licenseService;
        // Reads the dispatcher of the constructing thread, so the view model has to be created on
        // the UI thread for the download progress callback to reach the UI.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        OutputFolder = "";
        AvailableModelNames = [];
        // "Auto" is the first entry and also the starting selection until InitializeAsync loads
        // the stored language.
        AvailableLanguages =
        [
            "Auto", "en", "zh", "hi", "es", "ar", "fr", "de", "ru", "pt", "ja", "tr",
            "ko", "it", "nl", "pl", "uk", "sv", "cs", "da", "fi", "el", "hu", "ro",
            "th", "vi", "id", "he", "hr", "bg"
        ];
        DefaultLanguage = "Auto";
        UseGpu = true;
        GpuStatusText = "";
        GpuName = "";
        VramText = "";
        AiApiKey = "";
        AiBaseUrl = "";
        AiModel = "";
        YtDlpPath = "";
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        _isLoading = true;
        var settings = _settingsService.Settings;

        // Any stored value other than "de" or "ru", including null, maps to English.
        AppLanguageIndex = settings.AppLanguage switch { "de" => 1, "ru" => 2, _ => 0 };
        // The theme combo box order has to match ThemeMode's numeric values because of this cast.
        // The generated setter runs ApplyTheme only when the value actually changes.
        ThemeIndex = (int)settings.Theme;
        OutputFolder = string.IsNullOrEmpty(settings.OutputFolder)
            ? _settingsService.GetDefaultOutputFolder()
            : settings.OutputFolder;

        _models = await _transcriptionService.GetAvailableModelsAsync();
        AvailableModelNames = _models.Select(m => m.ComboBoxText).ToList();

        // If the stored model name is missing from the list, the first model is selected; with an
        // empty list the selection becomes null.
        var currentModel = _models.FirstOrDefault(m => m.Name == settings.DefaultModel)
                         ?? _models.FirstOrDefault();
        DefaultModelName = currentModel?.ComboBoxText;

        DefaultLanguage = settings.DefaultLanguage;

        // AI settings: the index follows AiProviderType's order.
        AiProviderIndex = (int)settings.AiProvider.Type;
        AiApiKey = settings.AiProvider.ApiKey;
        // An empty or blank base URL falls back to port 1234, the same default used for provider
        // index 1.
        AiBaseUrl = string.IsNullOrWhiteSpace(settings.AiProvider.BaseUrl)
            ? "http://localhost:1234" : settings.AiProvider.BaseUrl;
        // Writes the resolved URL back into the in-memory settings without saving it, so other
        // readers see the default too.
        settings.AiProvider.BaseUrl = AiBaseUrl;
        AiModel = settings.AiProvider.Model;
        AutoSummarize = settings.AiProvider.AutoSummarize;
        IsLicensed = _licenseService.CurrentState.IsLicensed;
        AdvancedMode = settings.AdvancedMode;
        YtDlpPath = settings.YtDlpPath;
        EnableDiarization = settings.EnableDiarization;
        IsDiaModelDownloaded = _diarizationService.AreModelsDownloaded;

        UseGpu = settings.UseGpu;
        var gpuInfo = _gpuManager.GpuInfo;
        // When the cached GPU info reports no GPU, detection runs again, so a GPU that showed up
        // after startup can still be found.
        if (!gpuInfo.IsAvailable)
            gpuInfo = await _gpuManager.DetectGpuAsync();
        GpuStatusText = gpuInfo.StatusText;
        GpuName = gpuInfo.IsAvailable ? gpuInfo.Name : Loc.NoNvidiaGpuShort;
        VramText = gpuInfo.IsAvailable ? gpuInfo.VramText : "—";

        // Cleared only at the end, after the awaited calls, so handlers stay silent for the whole
        // load.
        _isLoading = false;
    }

    [RelayCommand]
    private async Task ChangeOutputFolderAsync()
    {
        // A folder picker needs at least one file type filter, and desktop apps have to bind it to
        // the window handle before showing it.
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        var windowHandle = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, windowHandle);
        var folder = await picker.PickSingleFolderAsync();
        // The picker returns null when the user cancels, and then nothing is changed or saved.
        if (folder != null)
        {
            OutputFolder = folder.Path;
            await SaveSettingsAsync();
        }
    }

    private static void ApplyTheme(ThemeMode mode)
    {
        // The theme is applied only when the window content is a FrameworkElement; otherwise the
        // call does nothing.
        if (App.MainWindow.Content is FrameworkElement rootElement)
        {
            rootElement.RequestedTheme = mode switch
            {
                ThemeMode.Light => ElementTheme.Light,
                ThemeMode.Dark => ElementTheme.Dark,
                _ => ElementTheme.Default,
            };
        }
    }

    [RelayCommand]
    private async Task SaveAiSettingsAsync()
    {
        await SaveSettingsAsync();
        // Set after the save finishes; if the save throws, this line is never reached.
        AiSaveStatus = Loc.SetSaved;
    }

    [ObservableProperty] private string? _aiSaveStatus;

    [RelayCommand]
    private async Task DownloadDiaModelsAsync()
    {
        // Guards against starting a second download or downloading models that are already
        // present.
        if (IsDiaDownloading || IsDiaModelDownloaded) return;
        IsDiaDownloading = true;
        DiaDownloadProgress = 0;
        DiaDownloadStatus = Loc.DiaDownloading;
        _diaDownloadCts?.Dispose();
        _diaDownloadCts = new CancellationTokenSource();
        // The download service may report progress from a background thread, so each value is
        // queued onto the UI thread before bound properties change. With a total of 200 MB, a
        // report of 25 shows "25% (50 / 200 MB)".
        var progress = new Progress<double>(pct =>
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                DiaDownloadProgress = pct;
                DiaDownloadStatus = $"{pct:F0}% ({pct / 100.0 * _diarizationService.TotalModelSizeMb:F0} / {_diarizationService.TotalModelSizeMb:F0} MB)";
            });
        });
        try
        {
            await _diarizationService.DownloadModelsAsync(progress, _diaDownloadCts.Token);
            IsDiaModelDownloaded = true;
            DiaDownloadStatus = Loc.DiaModelsReady;
        }
        catch (OperationCanceledException)
        {
            DiaDownloadStatus = Loc.ModelDownloadCancelled;
        }
        catch (Exception ex)
        {
            DiaDownloadStatus = string.Format(Loc.ModelDownloadError, ex.Message);
        }
        finally
        {
            // Runs on success, cancellation and error alike, so the UI always leaves the
            // downloading state and a later Cancel finds no token source.
            IsDiaDownloading = false;
            _diaDownloadCts?.Dispose();
            _diaDownloadCts = null;
        }
    }

    [RelayCommand]
    private void CancelDiaDownload() => _diaDownloadCts?.Cancel();

    [RelayCommand]
    private void DeleteDiaModels()
    {
        _diarizationService.DeleteModels();
        // Marked as not downloaded right after the service call, which re-enables the download
        // button.
        IsDiaModelDownloaded = false;
        DiaDownloadStatus = null;
    }

    private async Task SaveSettingsAsync()
    {
        var settings = _settingsService.Settings;
        settings.Theme = (ThemeMode)ThemeIndex;
        settings.OutputFolder = OutputFolder;

        // Matching is by position in the combo list, which was built from _models in the language
        // of that moment, then by display name contained in the text; with no match the name falls
        // back to "large-v3-turbo".
        var matchedModel = _models.ElementAtOrDefault(AvailableModelNames.ToList().IndexOf(DefaultModelName ?? ""))
                         ?? _models.FirstOrDefault(m => DefaultModelName?.Contains(m.DisplayName) == true);
        // Is reached even when DefaultModelName is null, so a save can store the fallback name.
        settings.DefaultModel = matchedModel?.Name ?? "large-v3-turbo";

        settings.DefaultLanguage = DefaultLanguage;
        settings.UseGpu = UseGpu;

        // AI Settings
        settings.AiProvider.Type = (AiProviderType)AiProviderIndex;
        settings.AiProvider.ApiKey = AiApiKey;
        settings.AiProvider.BaseUrl = AiBaseUrl;
        settings.AiProvider.Model = AiModel;
        settings.AiProvider.AutoSummarize = AutoSummarize;
        settings.YtDlpPath = YtDlpPath;
        settings.EnableDiarization = EnableDiarization;
        settings.AdvancedMode = AdvancedMode;

        // Persists whatever the settings object holds, including fields set in InitializeAsync
        // such as the resolved base URL.
        await _settingsService.SaveAsync();
    }

    partial void OnAppLanguageIndexChanged(int oldValue, int newValue)
    {
        if (_isLoading) return;
        if (oldValue == newValue) return;

        // Mirrors the mapping in InitializeAsync; an unknown index saves as English.
        var lang = newValue switch { 1 => "de", 2 => "ru", _ => "en" };
        Loc.Language = lang;
        _ = SaveSettingsAsync();
    }

    /// <summary>
    /// The theme is applied even during loading, so the stored theme takes effect as soon as
    /// InitializeAsync sets it.
    /// </summary>
    partial void OnThemeIndexChanged(int value) { ApplyTheme((ThemeMode)value); if (!_isLoading) _ = SaveSettingsAsync(); }
    partial void OnDefaultModelNameChanged(string? value) { if (!_isLoading) _ = SaveSettingsAsync(); }
    partial void OnDefaultLanguageChanged(string? value) { if (!_isLoading) _ = SaveSettingsAsync(); }
    partial void OnUseGpuChanged(bool value) { if (!_isLoading) _ = SaveSettingsAsync(); }
    partial void OnAiProviderIndexChanged(int value)
    {
        // Skipped during loading so the stored URL and model are not overwritten by defaults.
        if (_isLoading) return;
        // Reset the URL to the local default when switching to a local provider
        AiBaseUrl = value switch { 0 => "http://localhost:11434", 1 => "http://localhost:1234", _ => AiBaseUrl };
        // Cleared on every provider switch, since a model name from one provider need not exist on
        // another. Nothing is saved here; the new values are persisted by the AI save command or
        // the next save.
        AiModel = "";
    }
    partial void OnAdvancedModeChanged(bool value) { if (!_isLoading) _ = SaveSettingsAsync(); }
}
