/*
 * Describes an audio input device by its index, name and channel count, and displays as its name.
 */
namespace MeetingScribe.Services;

public sealed class AudioDeviceInfo
{
    public required int DeviceIndex { get; init; }
    public required string Name { get; init; }
    public required int Channels { get; init; }
    public override string ToString() => Name;
}
