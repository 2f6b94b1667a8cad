/*
 * Holds the meeting list for a library screen, loading it once from the library service and
 * replacing it on refresh or search. Open, delete confirmation and rename prompts are raised as
 * events so the view supplies the UI, and delete or rename reach the service only after the
 * handler answers. Each load builds a new collection and recomputes HasMeetings, while delete
 * removes the item in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Models;
using MeetingScribe.Services;

namespace MeetingScribe.ViewModels;

public partial class LibraryViewModel : ObservableObject
{
    private readonly IMeetingLibraryService _meetingLibrary;
    private bool _initialized;

    public event Action<Meeting>? OpenMeetingRequested;
    public event Func<Meeting, Task<bool>>? DeleteMeetingConfirmation;
    public event Func<Meeting, Task<string?>>? RenameMeetingRequested;

    [ObservableProperty]
    public partial ObservableCollection<Meeting>? Meetings { get; set; }

    [ObservableProperty]
    public partial Meeting? SelectedMeeting { get; set; }

    [ObservableProperty]
    public partial string SearchQuery { get; set; }

    partial void OnSearchQueryChanged(string value)
    {
        // The task is discarded, so typing quickly can start overlapping searches; only the one
        // for the current query sets Meetings. Unreadable meetings are skipped by the service.
        _ = SearchAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool HasMeetings { get; set; }

    public bool IsEmpty => !HasMeetings;

    public LibraryViewModel(IMeetingLibraryService meetingLibrary)
    {
        _meetingLibrary = meetingLibrary;
        // The generated setter sees a change from null to the empty string, so this starts an
        // empty-query search before Meetings is assigned below.
        SearchQuery = "";
        Meetings = [];
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        if (_initialized) return;
        // Set before the await so a second call during loading returns early; if loading throws,
        // the flag stays set and later calls do not retry.
        _initialized = true;
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var meetings = await _meetingLibrary.GetAllMeetingsAsync(MeetingSortOrder.DateDesc);
        Meetings = new ObservableCollection<Meeting>(meetings);
        HasMeetings = Meetings.Count > 0;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        var query = SearchQuery;
        var results = await _meetingLibrary.SearchMeetingsAsync(query);
        if (query != SearchQuery) return;
        Meetings = new ObservableCollection<Meeting>(results);
        HasMeetings = Meetings.Count > 0;
    }

    [RelayCommand]
    private void OpenMeeting(Meeting meeting)
    {
        if (meeting is not null)
        {
            OpenMeetingRequested?.Invoke(meeting);
        }
    }

    [RelayCommand]
    private async Task DeleteMeetingAsync(Meeting meeting)
    {
        if (meeting is null) return;

        // With no handler subscribed, confirmed is false and nothing is deleted.
        var confirmed = DeleteMeetingConfirmation is not null
            && await DeleteMeetingConfirmation(meeting);
        if (!confirmed) return;

        // The service delete runs first, so if it throws, the local list keeps the meeting.
        await _meetingLibrary.DeleteMeetingAsync(meeting.Id);
        Meetings!.Remove(meeting);
        HasMeetings = Meetings.Count > 0;
    }

    [RelayCommand]
    private async Task RenameMeetingAsync(Meeting meeting)
    {
        if (meeting is null || RenameMeetingRequested is null) return;

        var newTitle = await RenameMeetingRequested(meeting);
        // A null, empty or whitespace answer counts as cancel and leaves the title unchanged.
        if (string.IsNullOrWhiteSpace(newTitle)) return;

        meeting.Title = newTitle;
        await _meetingLibrary.SaveMeetingAsync(meeting);
        // Reloads every meeting in date order, replacing any search results currently shown.
        await RefreshAsync();
    }

    /// <summary>
    /// Marks data as stale so the next InitializeAsync triggers a full refresh.
    /// </summary>
    public void MarkForRefresh()
    {
        _initialized = false;
    }
}
