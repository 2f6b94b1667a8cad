/*
 * Aggregate meeting statistics with a per-month count list; the string and the list default to
 * empty, so readers need no null checks.
 */
namespace MeetingScribe.Services;

public sealed class MeetingStats
{
    public int TotalMeetings { get; init; }
    public TimeSpan TotalDuration { get; init; }
    public int TotalWords { get; init; }
    public TimeSpan AverageDuration { get; init; }
    public string MostUsedModel { get; init; } = string.Empty;
    public IReadOnlyList<MonthlyCount> MeetingsPerMonth { get; init; } = Array.Empty<MonthlyCount>();
}

public sealed class MonthlyCount
{
    public required string Label { get; init; }
    public required int Count { get; init; }
}
