/*
 * Holds a list of audio and video files, picked by the user or passed in as paths, and runs them
 * through the batch transcription service using the current default model, language and
 * filler-word setting. Each run takes only the files that are still Pending or in Error. Updates
 * reach the UI through the dispatcher queue captured at construction. When a run ends, it reports
 * counts of finished and failed files. Removing or clearing files is refused while a run is
 * active.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Microsoft.UI.Dispatching;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MeetingScribe.ViewModels;

public partial class BatchViewModel : ObservableObject
{
    private readonly IBatchTranscriptionService _batchService;
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Created at the start of each run and disposed and nulled in the finally block, so it is
    /// non-null only while a batch runs.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<BatchFileItem> Files { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotProcessing))]
    [NotifyCanExecuteChangedFor(nameof(StartBatchCommand))]
    private bool _isProcessing;

    [ObservableProperty] private double _overallProgress;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private int _errorCount;

    public bool IsNotProcessing => !IsProcessing;
    /// <summary>
    /// HasFiles and IsEmpty are computed from Files, whose changes raise nothing for them, so every
    /// method that adds or removes files raises both by hand.
    /// </summary>
    public bool HasFiles => Files.Count > 0;
    public bool IsEmpty => Files.Count == 0;

    public bool CanUseBatch => FeatureGate.CanUseBatch(_licenseService.CurrentState.IsLicensed);

    public BatchViewModel(
        IBatchTranscriptionService batchService,
        ISettingsService settingsService,
        ILicenseService licenseService)
    {
        _batchService = batchService;
        _settingsService = settingsService;
        _licenseService = licenseService;
        // Captured here, so the view model must be built on the UI thread; license changes and
        // progress reports are pushed back through this queue before bound properties change.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        _licenseService.LicenseStateChanged += () => _dispatcherQueue.TryEnqueue(() => OnPropertyChanged(nameof(CanUseBatch)));
    }

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        var picker = new FileOpenPicker
        {
            FileTypeFilter =
            {
                ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".wma",
                ".mp4", ".mkv", ".avi", ".webm"
            }
        };
        // Desktop WinUI pickers need the owning window handle before they can be shown.
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));

        var files = await picker.PickMultipleFilesAsync();
        foreach (var file in files)
        {
            // Duplicates are matched by exact path string, so a file picked twice is listed once.
            if (!Files.Any(f => f.FilePath == file.Path))
            {
                Files.Add(new BatchFileItem
                {
                    FileName = file.Name,
                    FilePath = file.Path,
                    Status = BatchFileStatus.Pending
                });
            }
        }
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(IsEmpty));
    }

    public void AddFilePaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (!Files.Any(f => f.FilePath == path))
            {
                Files.Add(new BatchFileItem
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    Status = BatchFileStatus.Pending
                });
            }
        }
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void RemoveFile(BatchFileItem? item)
    {
        if (item is not null && !IsProcessing)
        {
            Files.Remove(item);
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private void ClearAll()
    {
        if (!IsProcessing)
        {
            Files.Clear();
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private async Task StartBatchAsync()
    {
        if (IsProcessing || Files.Count == 0) return;
        if (!CanUseBatch)
        {
            StatusText = Loc.BatchLicenseRequired;
            MainViewModel.RequestUpgrade();
            return;
        }

        // Done files are skipped, so starting again retries only failed and never-run files; if
        // none remain, nothing starts.
        var pendingFiles = Files.Where(f => f.Status is BatchFileStatus.Pending or BatchFileStatus.Error).ToList();
        if (pendingFiles.Count == 0) return;

        IsProcessing = true;
        CompletedCount = 0;
        ErrorCount = 0;
        OverallProgress = 0;

        _cts = new CancellationTokenSource();
        var settings = _settingsService.Settings;

        var progress = new Progress<BatchProgress>(p =>
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                // An update queued behind the end of the run is dropped, so it cannot overwrite
                // the completion line and the final counts.
                if (!IsProcessing) return;
                // Each file counts as 100 points, so with FileIndex 1, FileProgress 50 and
                // TotalFiles 4 the bar shows (100 + 50) / 4 = 37.5.
                OverallProgress = (p.FileIndex * 100.0 + p.FileProgress) / p.TotalFiles;
                StatusText = p.StatusText;
                CompletedCount = Files.Count(f => f.Status == BatchFileStatus.Done);
                ErrorCount = Files.Count(f => f.Status == BatchFileStatus.Error);
            });
        });

        try
        {
            await _batchService.ProcessBatchAsync(
                pendingFiles,
                settings.DefaultModel,
                settings.DefaultLanguage,
                settings.RemoveFillerWords,
                progress,
                _cts.Token);

            // The last file's status follows its last progress report, so the counts are taken again here.
            CompletedCount = Files.Count(f => f.Status == BatchFileStatus.Done);
            ErrorCount = Files.Count(f => f.Status == BatchFileStatus.Error);
            StatusText = string.Format(Loc.BatchComplete, CompletedCount, ErrorCount);
        }
        catch (OperationCanceledException)
        {
            // After a cancel the counts keep their last progress values; any other exception
            // passes on after the finally block runs.
            StatusText = Loc.TransCancelled;
        }
        finally
        {
            IsProcessing = false;
            // The bar is set full whether the run finished, was cancelled or failed.
            OverallProgress = 100;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelBatch() => _cts?.Cancel();
}
