/*
 * Empties the shared library through MeetingLibraryService, saves a few meetings with set dates,
 * durations, transcripts and models, and checks the totals and the twelve-month chart that
 * MeetingStatsService computes.
 */
using System.Globalization;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>
/// Statistics count the whole library, so each test first empties it through the service; the
/// "Library" collection keeps every test that saves meetings from running at the same time.
/// </summary>
[Collection("Library")]
public class StatsTests
{
    private readonly MeetingLibraryService _library = new();

    private async Task<MeetingStatsService> EmptyLibraryAsync()
    {
        // The stats service wraps the same library instance the saves go through, so it reads
        // exactly what this test wrote.
        foreach (var m in await _library.GetAllMeetingsAsync()) await _library.DeleteMeetingAsync(m.Id);
        return new MeetingStatsService(_library);
    }

    private Task SaveAsync(DateTime date, int minutes, string transcript, string model)
        => _library.SaveMeetingAsync(new Meeting { Date = date, Duration = TimeSpan.FromMinutes(minutes), TranscriptText = transcript, ModelUsed = model });

    [Fact]
    public async Task StatsCoverMeetingsInSeveralMonths()
    {
        var stats = await EmptyLibraryAsync();
        var now = DateTime.Now;
        await SaveAsync(now, 10, "one two three", "base");
        // The double space must not add a word: 3 + 2 + 1 + 0 gives the expected 6.
        await SaveAsync(now, 20, "four  five", "small");
        await SaveAsync(now.AddMonths(-2), 30, "six", "base");
        // Older than the chart's months: counted in the totals only.
        await SaveAsync(now.AddYears(-2), 60, "", "");

        var result = await stats.GetStatsAsync();

        Assert.Equal(4, result.TotalMeetings);
        Assert.Equal(TimeSpan.FromMinutes(120), result.TotalDuration);
        // 120 minutes over four meetings averages 30.
        Assert.Equal(TimeSpan.FromMinutes(30), result.AverageDuration);
        Assert.Equal(6, result.TotalWords);
        // base is used twice and small once; the oldest meeting has an empty model.
        Assert.Equal("base", result.MostUsedModel);
        Assert.Equal(12, result.MeetingsPerMonth.Count);
        Assert.Equal(now.ToString("MMM yyyy", CultureInfo.InvariantCulture), result.MeetingsPerMonth[^1].Label);
        // The chart ends at the current month (index 11, two meetings). The meeting two months
        // back lands at index 9, and the two-year-old one falls outside.
        Assert.Equal([0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 2], result.MeetingsPerMonth.Select(m => m.Count));
    }

    [Fact]
    public async Task EmptyLibraryGivesZeroStatsAndEmptyMonths()
    {
        var result = await (await EmptyLibraryAsync()).GetStatsAsync();

        Assert.Equal(0, result.TotalMeetings);
        Assert.Equal(TimeSpan.Zero, result.AverageDuration);
        // With no meetings, the average is zero and the most-used model is the empty string.
        Assert.Equal("", result.MostUsedModel);
        Assert.Equal(12, result.MeetingsPerMonth.Count);
        Assert.All(result.MeetingsPerMonth, m => Assert.Equal(0, m.Count));
    }
}
