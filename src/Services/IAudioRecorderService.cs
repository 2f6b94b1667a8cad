using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MeetingScribe.Services;

public interface IAudioRecorderService
{
    bool IsRecording { get; }
    bool IsPaused { get; }
    IReadOnlyList<AudioDeviceInfo> GetInputDevices();
    /// <summary>
    /// A device index of -1 selects the default input device.
    /// </summary>
    void Start(int deviceIndex = -1);
    void Pause();
    void Resume();
    /// <summary>
    /// Ends recording and returns a string result, typically the recorded file path.
    /// </summary>
    string Stop();
    TimeSpan GetElapsed();
    float GetPeakLevel();
    event Action<float>? AudioLevelChanged;
    /// <summary>
    /// Hands out each captured buffer as 16 kHz mono samples (-1..1); nothing is raised while paused.
    /// </summary>
    event Action<float[]>? SamplesAvailable;
}
