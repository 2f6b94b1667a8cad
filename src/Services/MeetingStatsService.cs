using System.Globalization;

namespace MeetingScribe.Services;

/// <summary>
/// Statistics over the whole meeting library. MeetingsPerMonth covers the last twelve months up to
/// the current one, oldest first, months without meetings included.
/// </summary>
public sealed class MeetingStatsService : IMeetingStatsService
{
    private const int Months = 12;

    private readonly IMeetingLibraryService _meetingLibrary;

    public MeetingStatsService(IMeetingLibraryService meetingLibrary)
    {
        _meetingLibrary = meetingLibrary;
    }

    public async Task<MeetingStats> GetStatsAsync()
    {
        var meetings = await _meetingLibrary.GetAllMeetingsAsync();
        var total = TimeSpan.FromTicks(meetings.Sum(m => m.Duration.Ticks));
        var thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        var perMonth = Enumerable.Range(1 - Months, Months).Select(i => thisMonth.AddMonths(i)).Select(month => new MonthlyCount
        {
            Label = month.ToString("MMM yyyy", CultureInfo.InvariantCulture),
            Count = meetings.Count(m => m.Date.Year == month.Year && m.Date.Month == month.Month),
        }).ToList();

        return new MeetingStats
        {
            TotalMeetings = meetings.Count,
            TotalDuration = total,
            TotalWords = meetings.Sum(m => m.WordCount),
            AverageDuration = meetings.Count == 0 ? TimeSpan.Zero : total / meetings.Count,
            MostUsedModel = meetings.Where(m => !string.IsNullOrEmpty(m.ModelUsed))
                .GroupBy(m => m.ModelUsed).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? string.Empty,
            MeetingsPerMonth = perMonth,
        };
    }
}
