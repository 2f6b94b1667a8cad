/*
 * Contract with a single asynchronous call that returns MeetingStats.
 */
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IMeetingStatsService
{
    Task<MeetingStats> GetStatsAsync();
}
