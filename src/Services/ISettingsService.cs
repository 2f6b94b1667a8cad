/*
 * Holds AppSettings, loads and saves them asynchronously, and supplies the model directory and
 * default output folder.
 */
using MeetingScribe.Models;
namespace MeetingScribe.Services;
public interface ISettingsService
{
    AppSettings Settings { get; }
    Task LoadAsync();
    Task SaveAsync();
    string GetModelDirectory();
    string GetDefaultOutputFolder();
}
