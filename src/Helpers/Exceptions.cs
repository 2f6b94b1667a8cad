/*
 * Defines the app's exception hierarchy: one common base derived from Exception and three
 * subclasses for transcription, audio recording and export failures. Each class offers a
 * message-only constructor and a message-plus-inner-exception constructor, and both pass straight
 * to the base.
 */
using System;

namespace MeetingScribe.Helpers;

/// <summary>
/// Shared base, so a single catch block can handle any of the three subclasses.
/// </summary>
public class MeetingScribeException : Exception
{
    public MeetingScribeException(string message) : base(message) { }
    public MeetingScribeException(string message, Exception inner) : base(message, inner) { }
}

public class TranscriptionException : MeetingScribeException
{
    public TranscriptionException(string message) : base(message) { }
    public TranscriptionException(string message, Exception inner) : base(message, inner) { }
}

public class AudioRecordingException : MeetingScribeException
{
    public AudioRecordingException(string message) : base(message) { }
    public AudioRecordingException(string message, Exception inner) : base(message, inner) { }
}

public class ExportException : MeetingScribeException
{
    public ExportException(string message) : base(message) { }
    public ExportException(string message, Exception inner) : base(message, inner) { }
}
