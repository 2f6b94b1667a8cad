/*
 * An immutable batch progress report: which file out of how many, how far that file has got, and a
 * status line.
 */
namespace MeetingScribe.Services;

public sealed class BatchProgress
{
    public required int FileIndex { get; init; }
    public required int TotalFiles { get; init; }
    public required double FileProgress { get; init; }
    public required string StatusText { get; init; }
}
