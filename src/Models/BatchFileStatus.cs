/*
 * The four status values a batch file can hold: Pending, Processing, Done, Error.
 */
namespace MeetingScribe.Models;

public enum BatchFileStatus { Pending, Processing, Done, Error }
