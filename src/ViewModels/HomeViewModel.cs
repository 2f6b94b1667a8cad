/*
 * Feeds the home page: InitializeAsync detects the GPU, shows its name or a no-GPU message, then
 * loads up to five recent meetings. Navigation and opening a meeting are raised as events for the
 * view to handle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Services;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using System.Collections.ObjectModel;

namespace MeetingScribe.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    private readonly IGpuManagerService _gpuManager;
    private readonly IMeetingLibraryService _meetingLibrary;

    [ObservableProperty] private string _gpuStatusText;
    [ObservableProperty] private string _gpuName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecentMeetings))]
    private bool _hasRecentMeetingsValue;

    /// <summary>
    /// Read-only mirror of the generated property, whose change notification also raises this name.
    /// </summary>
    public bool HasRecentMeetings => HasRecentMeetingsValue;

    public ObservableCollection<Meeting> RecentMeetings { get; } = [];

    public event Action<string>? NavigationRequested;
    public event Action<Meeting>? OpenMeetingRequested;

    public HomeViewModel(IGpuManagerService gpuManager, IMeetingLibraryService meetingLibrary)
    {
        _gpuManager = gpuManager;
        _meetingLibrary = meetingLibrary;
        _gpuStatusText = Loc.HomeGpuDetecting;
        _gpuName = "";
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        var gpu = await _gpuManager.DetectGpuAsync();
        GpuStatusText = gpu.StatusText;
        GpuName = gpu.IsAvailable ? gpu.Name : Loc.HomeNoNvidiaGpu;

        // Meetings load only after GPU detection completes; if detection throws, the list is not
        // loaded.
        await LoadRecentMeetingsAsync();
    }

    private async Task LoadRecentMeetingsAsync()
    {
        var meetings = await _meetingLibrary.GetRecentMeetingsAsync(5);
        // Cleared first, so running initialization again replaces the list instead of appending to
        // it.
        RecentMeetings.Clear();
        foreach (var m in meetings)
            RecentMeetings.Add(m);
        HasRecentMeetingsValue = RecentMeetings.Count > 0;
    }

    [RelayCommand]
    private void NavigateTo(string tag) => NavigationRequested?.Invoke(tag);

    [RelayCommand]
    private void OpenMeeting(Meeting meeting)
    {
        // A null command parameter is ignored, so handlers are not given null.
        if (meeting is not null)
            OpenMeetingRequested?.Invoke(meeting);
    }
}
