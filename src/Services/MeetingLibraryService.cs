/*
 * Stores meetings as one indented JSON file each and serves them through IMeetingLibraryService.
 * Reads, writes and deletes hold a single-slot semaphore, and sorting and filtering run afterwards
 * on the loaded list, outside the lock. Listing, search and recent items each load every file
 * through LoadAllAsync, so their cost grows with the number of meetings. Files that fail to parse
 * are logged and left out of the results instead of failing the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using MeetingScribe.Helpers;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IMeetingLibraryService
{
    Task<IReadOnlyList<Meeting>> GetAllMeetingsAsync(MeetingSortOrder sort = MeetingSortOrder.DateDesc);
    Task<Meeting?> GetMeetingAsync(Guid id);
    Task SaveMeetingAsync(Meeting meeting);
    Task DeleteMeetingAsync(Guid id);
    Task<IReadOnlyList<Meeting>> SearchMeetingsAsync(string query);
    Task<IReadOnlyList<Meeting>> GetRecentMeetingsAsync(int count = 5);
}

/// <summary>
/// Each meeting as {Id}.json under "meetings" in the LocalApplicationData folder "MeetingScribe".
/// Every access goes through one lock, since the batch and the UI save at the same time.
/// </summary>
public sealed class MeetingLibraryService : IMeetingLibraryService
{
    /// <summary>
    /// Per-user folder; it is created on the first save, and readers treat a missing folder as an
    /// empty library.
    /// </summary>
    private static readonly string MeetingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingScribe", "meetings");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The count of 1 makes this lock non-reentrant, so code holding it must not call another
    /// method that takes it, or that call waits forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Sorting happens after LoadAllAsync has released the lock. The default arm covers DateDesc
    /// and any value not listed; Title compares with current-culture rules and ignores case.
    /// </summary>
    public async Task<IReadOnlyList<Meeting>> GetAllMeetingsAsync(MeetingSortOrder sort = MeetingSortOrder.DateDesc)
    {
        var meetings = await LoadAllAsync();
        return sort switch
        {
            MeetingSortOrder.DateAsc => meetings.OrderBy(m => m.Date).ToList(),
            MeetingSortOrder.Title => meetings.OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            MeetingSortOrder.Duration => meetings.OrderBy(m => m.Duration).ToList(),
            _ => meetings.OrderByDescending(m => m.Date).ToList(),
        };
    }

    public async Task<Meeting?> GetMeetingAsync(Guid id)
    {
        await _lock.WaitAsync();
        try
        {
            // An id with no file returns null rather than throwing.
            return ReadMeeting(PathOf(id));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveMeetingAsync(Meeting meeting)
    {
        await _lock.WaitAsync();
        try
        {
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(MeetingsFolder);
            var path = PathOf(meeting.Id);
            // Writing to a ".tmp" file and then moving it over the target means a failed write
            // leaves the previous {Id}.json in place; the ".json.tmp" name does not match the
            // "*.json" scan in LoadAllAsync, so a leftover temp file is never listed.
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(meeting, JsonOptions));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteMeetingAsync(Guid id)
    {
        await _lock.WaitAsync();
        try
        {
            File.Delete(PathOf(id));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<Meeting>> SearchMeetingsAsync(string query)
    {
        var all = await GetAllMeetingsAsync(MeetingSortOrder.DateDesc);
        // A null, empty or whitespace query returns every meeting, newest first.
        if (string.IsNullOrWhiteSpace(query)) return all;
        // Trimmed and compared ignoring case, so "  budget " matches a title containing "Budget";
        // a meeting matches on its title, transcript, summary or any tag.
        var q = query.Trim();
        bool Has(string? text) => text?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;
        return all.Where(m => Has(m.Title) || Has(m.TranscriptText) || Has(m.Summary) || m.Tags.Any(Has)).ToList();
    }

    /// <summary>
    /// Newest first; a count of zero or less yields an empty list, and a count above the total
    /// yields all meetings.
    /// </summary>
    public async Task<IReadOnlyList<Meeting>> GetRecentMeetingsAsync(int count = 5)
        => (await GetAllMeetingsAsync(MeetingSortOrder.DateDesc)).Take(count).ToList();

    private static string PathOf(Guid id) => Path.Combine(MeetingsFolder, $"{id}.json");

    private async Task<List<Meeting>> LoadAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!Directory.Exists(MeetingsFolder)) return [];
            // OfType<Meeting> removes the nulls that ReadMeeting returns for missing or unreadable
            // files, and for files whose JSON is null.
            return Directory.GetFiles(MeetingsFolder, "*.json").Select(ReadMeeting).OfType<Meeting>().ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Null for a missing file; an unreadable one is logged and skipped.
    /// </summary>
    private static Meeting? ReadMeeting(string path)
    {
        // A file deleted between the directory listing and this read is skipped rather than
        // reported.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<Meeting>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so one corrupt file does not break listing or
            // search.
            AppLog.Write($"[LIBRARY] Skipping unreadable meeting {path}: {ex.Message}");
            return null;
        }
    }
}
