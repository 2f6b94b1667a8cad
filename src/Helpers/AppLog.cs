using System.IO;

namespace MeetingScribe.Helpers;

/// <summary>
/// The program's diagnostic log: one text file in the LocalApplicationData folder "MeetingScribe",
/// cleared at each start. Writes from several threads are serialized; a failing write is dropped
/// so logging never breaks the caller.
/// </summary>
public static class AppLog
{
    private static readonly object Sync = new();

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeetingScribe", "meetingscribe.log");

    public static void Clear()
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.WriteAllText(LogFilePath, string.Empty);
            }
            catch { }
        }
    }

    public static void Write(string message)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
