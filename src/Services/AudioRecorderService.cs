/*
 * Records 16 kHz mono 16-bit PCM from a wave-in device into a temporary WAV file, and raises the
 * peak level and float samples for each captured buffer. Start opens the device and the writer,
 * and Stop closes the writer and returns the file path. Pause and Resume only drop incoming
 * buffers and add up paused time, so GetElapsed reports time actually recorded. The capture
 * callback and Stop both touch the writer, which _writerLock guards.
 */
using System.Diagnostics;
using MeetingScribe.Models;
using NAudio.Wave;

namespace MeetingScribe.Services;

public sealed class AudioRecorderService : IAudioRecorderService, IDisposable
{
    private const int SampleRate = 16000;
    private const int Channels = 1;
    private const int BitsPerSample = 16;

    /// <summary>
    /// Guards _writer between the capture callback thread and Stop.
    /// </summary>
    private readonly object _writerLock = new();
    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    private readonly Stopwatch _stopwatch = new();
    private string? _tempFilePath;
    /// <summary>
    /// Sum of finished pauses, while _pauseStopwatch times the pause now running.
    /// </summary>
    private TimeSpan _pauseAccumulated;
    private Stopwatch? _pauseStopwatch;
    /// <summary>
    /// Written by the capture callback and read by GetPeakLevel without a lock.
    /// </summary>
    private float _peakLevel;

    public bool IsRecording { get; private set; }
    public bool IsPaused { get; private set; }
    public event Action<float>? AudioLevelChanged;
    public event Action<float[]>? SamplesAvailable;

    public IReadOnlyList<AudioDeviceInfo> GetInputDevices()
    {
        var devices = new List<AudioDeviceInfo>();
        // DeviceIndex holds the same index that Start takes as deviceIndex.
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var caps = WaveInEvent.GetCapabilities(i);
            devices.Add(new AudioDeviceInfo
            {
                DeviceIndex = i,
                Name = caps.ProductName,
                Channels = caps.Channels
            });
        }
        return devices;
    }

    /// <summary>
    /// A call while already recording is ignored, and a negative index selects device 0. Each start
    /// writes a new uniquely named temp file, which the service never deletes once recording has
    /// begun.
    /// </summary>
    public void Start(int deviceIndex = -1)
    {
        if (IsRecording) return;

        _tempFilePath = Path.Combine(Path.GetTempPath(), $"meetingscribe_rec_{Guid.NewGuid():N}.wav");

        // With 50 ms buffers at this format, each callback carries about 800 samples, or 1,600
        // bytes.
        _waveIn = new WaveInEvent
        {
            DeviceNumber = deviceIndex >= 0 ? deviceIndex : 0,
            WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels),
            BufferMilliseconds = 50
        };

        _writer = new WaveFileWriter(_tempFilePath, _waveIn.WaveFormat);
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;

        try
        {
            _waveIn.StartRecording();
        }
        catch
        {
            // A busy or missing device releases the writer, its file and the device again.
            _writer.Dispose();
            _writer = null;
            try { File.Delete(_tempFilePath); } catch { }
            _waveIn.Dispose();
            _waveIn = null;
            throw;
        }
        // Clocks and flags are set only after the device has started, so a failed start leaves the
        // previous state as it was.
        _stopwatch.Restart();
        _pauseAccumulated = TimeSpan.Zero;
        IsRecording = true;
        IsPaused = false;
    }

    public void Pause()
    {
        if (!IsRecording || IsPaused) return;
        IsPaused = true;
        _pauseStopwatch = Stopwatch.StartNew();
    }

    public void Resume()
    {
        if (!IsRecording || !IsPaused) return;
        IsPaused = false;
        if (_pauseStopwatch is not null)
        {
            _pauseAccumulated += _pauseStopwatch.Elapsed;
            _pauseStopwatch = null;
        }
    }

    /// <summary>
    /// Returns an empty string if nothing is recording, otherwise the WAV path. A pause still
    /// running is added to the total before the writer is closed.
    /// </summary>
    public string Stop()
    {
        if (!IsRecording) return string.Empty;

        IsRecording = false;
        IsPaused = false;
        _stopwatch.Stop();
        if (_pauseStopwatch is not null)
        {
            _pauseAccumulated += _pauseStopwatch.Elapsed;
            _pauseStopwatch = null;
        }
        // This only asks the device to stop; OnRecordingStopped disposes it.
        _waveIn?.StopRecording();

        // Closing under the lock means a late buffer callback finds a null writer and writes
        // nothing.
        lock (_writerLock)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }

        return _tempFilePath ?? string.Empty;
    }

    public TimeSpan GetElapsed()
    {
        // When recording: total elapsed minus all pause time
        // When stopped: same calculation (frozen at stop time)
        if (!IsRecording)
            return _stopwatch.Elapsed - _pauseAccumulated;
        // Example: 10 minutes since start, 2 minutes of finished pauses and 1 minute in the
        // current pause gives 7 minutes.
        var currentPause = _pauseStopwatch?.Elapsed ?? TimeSpan.Zero;
        return _stopwatch.Elapsed - _pauseAccumulated - currentPause;
    }

    public float GetPeakLevel() => _peakLevel;

    public void Dispose()
    {
        _waveIn?.Dispose();
        _writer?.Dispose();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Paused buffers are dropped completely: they are not written and raise no level or sample
        // events.
        if (IsPaused) return;
        lock (_writerLock)
            _writer?.Write(e.Buffer, 0, e.BytesRecorded);

        // Calculate peak level for VU meter
        float max = 0;
        // The device already records 16 kHz mono, so the samples only change from 16-bit to float.
        var samples = new float[e.BytesRecorded / 2];
        // The loop bound skips an odd trailing byte, and dividing by 32768 maps each sample into
        // [-1, 1).
        for (int i = 0; i < e.BytesRecorded - 1; i += 2)
        {
            samples[i / 2] = BitConverter.ToInt16(e.Buffer, i) / 32768f;
            float sample = Math.Abs(samples[i / 2]);
            if (sample > max) max = sample;
        }
        _peakLevel = max;
        AudioLevelChanged?.Invoke(max);
        SamplesAvailable?.Invoke(samples);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Releases the device that stopped, on the capture side. A recording started since then
        // has its own device, which stays.
        (sender as WaveInEvent)?.Dispose();
        // The field is cleared only while it still refers to the device that stopped.
        if (ReferenceEquals(sender, _waveIn))
            _waveIn = null;
    }
}
