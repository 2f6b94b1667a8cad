/*
 * Saves meetings through MeetingLibraryService into the library folder shared by the whole run,
 * and checks get, replace, delete, search, sort orders and the recent list. Each test puts its
 * random marker into titles, transcripts, summaries or tags and filters results by it, because
 * other tests' meetings sit in the same library. The Library collection keeps this class from
 * running alongside StatsTests, which empties that library.
 */
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>
/// The library folder is shared by the whole run, so each test marks its meetings with a unique
/// word and asserts on those only.
/// </summary>
[Collection("Library")]
public class LibraryTests
{
    private readonly MeetingLibraryService _library = new();
    /// <summary>
    /// mk plus the first ten hex characters of a new Guid, unique per test instance.
    /// </summary>
    private readonly string _marker = "mk" + Guid.NewGuid().ToString("N")[..10];

    private async Task<Meeting> SaveAsync(string title, DateTime date, int minutes = 1, string transcript = "")
    {
        var meeting = new Meeting { Title = title, Date = date, Duration = TimeSpan.FromMinutes(minutes), TranscriptText = transcript };
        await _library.SaveMeetingAsync(meeting);
        return meeting;
    }

    [Fact]
    public async Task SavedMeetingIsGottenReplacedByIdAndDeleted()
    {
        var meeting = await SaveAsync($"Kickoff {_marker}", new DateTime(2020, 5, 1), 42, "hello team");
        meeting.Segments.Add(new TranscriptionSegment { Start = TimeSpan.Zero, End = TimeSpan.FromSeconds(3), Text = "hello team" });

        meeting.Title = $"Renamed {_marker}";
        // The batch and the UI save at the same time.
        await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => _library.SaveMeetingAsync(meeting)));

        var loaded = await _library.GetMeetingAsync(meeting.Id);
        Assert.Equal($"Renamed {_marker}", loaded!.Title);
        Assert.Equal(TimeSpan.FromMinutes(42), loaded.Duration);
        Assert.Equal("hello team", Assert.Single(loaded.Segments).Text);
        Assert.Single(await _library.GetAllMeetingsAsync(), m => m.Id == meeting.Id);

        await _library.DeleteMeetingAsync(meeting.Id);
        Assert.Null(await _library.GetMeetingAsync(meeting.Id));
        Assert.DoesNotContain(await _library.GetAllMeetingsAsync(), m => m.Id == meeting.Id);
    }

    [Fact]
    public async Task SearchIgnoresCaseOverTitleTranscriptSummaryAndTags()
    {
        var byTitle = await SaveAsync($"Budget {_marker}", new DateTime(2020, 1, 4));
        var byTranscript = await SaveAsync("Standup", new DateTime(2020, 1, 3), transcript: $"we said {_marker.ToUpperInvariant()} twice");
        var bySummary = await SaveAsync("Review", new DateTime(2020, 1, 2));
        bySummary.Summary = $"## Overview {_marker}";
        await _library.SaveMeetingAsync(bySummary);
        var byTag = await SaveAsync("Retro", new DateTime(2020, 1, 1));
        byTag.Tags.Add(_marker);
        await _library.SaveMeetingAsync(byTag);
        await SaveAsync("Unrelated", new DateTime(2020, 1, 5), transcript: "nothing here");

        // The query is upper-cased while the title, summary and tag hold the marker in lower case,
        // so those three match only if comparison ignores case.
        var found = await _library.SearchMeetingsAsync(_marker.ToUpperInvariant());

        // The four matches are saved one day apart, and the expected order runs from newest to
        // oldest. Unrelated is the newest of all but holds no marker, so it is absent.
        Assert.Equal([byTitle.Id, byTranscript.Id, bySummary.Id, byTag.Id], found.Select(m => m.Id));
        // A whitespace-only query returns the same meetings, in the same order, as
        // GetAllMeetingsAsync.
        Assert.Equal((await _library.GetAllMeetingsAsync()).Select(m => m.Id), (await _library.SearchMeetingsAsync("  ")).Select(m => m.Id));
    }

    [Theory]
    [InlineData(MeetingSortOrder.DateDesc, "b A c")]
    [InlineData(MeetingSortOrder.DateAsc, "c A b")]
    [InlineData(MeetingSortOrder.Title, "A b c")]
    [InlineData(MeetingSortOrder.Duration, "c b A")]
    public async Task EachSortOrderOrdersTheMeetings(MeetingSortOrder sort, string expected)
    {
        // By date, b is newest and c oldest. By duration, c is shortest (10 min) and A longest (30
        // min). The Title case expects A, b, c.
        await SaveAsync($"A {_marker}", new DateTime(2020, 2, 2), minutes: 30);
        await SaveAsync($"b {_marker}", new DateTime(2020, 2, 3), minutes: 20);
        await SaveAsync($"c {_marker}", new DateTime(2020, 2, 1), minutes: 10);

        var sorted = (await _library.GetAllMeetingsAsync(sort)).Where(m => m.Title.EndsWith(_marker));

        Assert.Equal(expected, string.Join(" ", sorted.Select(m => m.Title.Split(' ')[0])));
    }

    [Fact]
    public async Task RecentGivesAtMostCountNewestFirst()
    {
        // Dated after everything else in the library, then removed again.
        var saved = new[]
        {
            await SaveAsync($"old {_marker}", DateTime.Now.AddDays(1)),
            await SaveAsync($"newest {_marker}", DateTime.Now.AddDays(3)),
            await SaveAsync($"newer {_marker}", DateTime.Now.AddDays(2)),
        };

        var recent = await _library.GetRecentMeetingsAsync(2);

        Assert.Equal([$"newest {_marker}", $"newer {_marker}"], recent.Select(m => m.Title));
        // These meetings are dated in the future, so they are deleted to keep them off other
        // tests' recent and full lists.
        foreach (var m in saved) await _library.DeleteMeetingAsync(m.Id);
    }
}
