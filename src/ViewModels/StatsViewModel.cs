/*
 * Loads meeting statistics from a service and turns them into display text and bar-chart items for
 * a view. InitializeAsync awaits the stats, scales each month's count against the busiest month to
 * get bar heights, then posts every property assignment to the dispatcher queue captured in the
 * constructor, so the updates run on the thread that built the view model. IsEmpty also raises
 * change notification for HasData.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using MeetingScribe.Helpers;
using MeetingScribe.Services;

namespace MeetingScribe.ViewModels;

public sealed class ChartBarItem
{
    public string Label { get; init; } = "";
    public int Count { get; init; }
    public double HeightFraction { get; init; }
    /// <summary>
    /// Maps the 0–1 fraction onto a 0–120 height, so a fraction of 0.5 gives 60.
    /// </summary>
    public double BarHeight => HeightFraction * 120;
}

public partial class StatsViewModel : ObservableObject
{
    private readonly IMeetingStatsService _statsService;
    private readonly DispatcherQueue _dispatcherQueue;

    [ObservableProperty] public partial int TotalMeetings { get; set; }
    [ObservableProperty] public partial string TotalDurationText { get; set; }
    [ObservableProperty] public partial string TotalWordsText { get; set; }
    [ObservableProperty] public partial string AverageDurationText { get; set; }
    [ObservableProperty] public partial string MostUsedModel { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasData))] public partial bool IsEmpty { get; set; }
    [ObservableProperty] public partial IReadOnlyList<ChartBarItem> MonthlyBars { get; set; } = Array.Empty<ChartBarItem>();
    public bool HasData => !IsEmpty;

    public StatsViewModel(IMeetingStatsService statsService)
    {
        _statsService = statsService;
        // Captured here because InitializeAsync resumes after an await and uses this queue to get
        // back to the constructing thread.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        TotalDurationText = "";
        TotalWordsText = "";
        AverageDurationText = "";
        MostUsedModel = "";
        IsEmpty = true;
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        var stats = await _statsService.GetStatsAsync();

        // The floor of 1 keeps the divisor non-zero when every month counts 0, so those bars get
        // fraction 0. Counts 2 and 4 give max 4 and fractions 0.5 and 1.
        int maxCount = stats.MeetingsPerMonth.Count > 0
            ? Math.Max(1, stats.MeetingsPerMonth.Max(m => m.Count))
            : 1;
        var bars = stats.MeetingsPerMonth.Select(m => new ChartBarItem
        {
            Label = m.Label,
            Count = m.Count,
            HeightFraction = (double)m.Count / maxCount
        }).ToList();

        _dispatcherQueue.TryEnqueue(() =>
        {
            TotalMeetings = stats.TotalMeetings;
            IsEmpty = stats.TotalMeetings == 0;
            TotalDurationText = stats.TotalDuration.TotalHours >= 1
                ? string.Format(Loc.StatsHours, stats.TotalDuration.TotalHours)
                : string.Format(Loc.StatsMinutes, stats.TotalDuration.TotalMinutes);
            // 12345 words become "12.3k"; below 1000 the raw number is shown.
            TotalWordsText = stats.TotalWords >= 1000
                ? $"{stats.TotalWords / 1000.0:F1}k"
                : stats.TotalWords.ToString();
            // 75 minutes gives "1:15:00"; 90 seconds gives "01:30".
            AverageDurationText = stats.AverageDuration.TotalHours >= 1
                ? stats.AverageDuration.ToString(@"h\:mm\:ss")
                : stats.AverageDuration.ToString(@"mm\:ss");
            MostUsedModel = stats.MostUsedModel;
            MonthlyBars = bars;
        });
    }
}
