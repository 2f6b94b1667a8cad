/*
 * An immutable URL download progress report: a percentage plus status text.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MeetingScribe.Services;

public sealed class UrlDownloadProgress
{
    public required double Percentage { get; init; }
    public required string StatusText { get; init; }
}
