using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IMeetingLibraryService
{
    Task<IReadOnlyList<Meeting>> GetAllMeetingsAsync(MeetingSortOrder sort = MeetingSortOrder.DateDesc);
    Task<Meeting?> GetMeetingAsync(Guid id);
    Task SaveMeetingAsync(Meeting meeting);
    Task DeleteMeetingAsync(Guid id);
    /// <summary>
    /// Returns the meetings that match the query text.
    /// </summary>
    Task<IReadOnlyList<Meeting>> SearchMeetingsAsync(string query);
    /// <summary>
    /// Returns at most count meetings, five by default.
    /// </summary>
    Task<IReadOnlyList<Meeting>> GetRecentMeetingsAsync(int count = 5);
}
