using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeetingScribe.Helpers;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

/// <summary>
/// AppSettings as JSON in settings.json in the LocalApplicationData folder "MeetingScribe".
/// SaveAsync is called without await from several view models, so writes are serialized.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingScribe");

    private static readonly string SettingsPath = Path.Combine(AppDataFolder, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AppSettings Settings { get; private set; } = new();

    public async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            await using var stream = File.OpenRead(SettingsPath);
            Settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLog.Write($"[SETTINGS] Load failed, keeping defaults: {ex.Message}");
        }
    }

    public async Task SaveAsync()
    {
        await _writeLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppDataFolder);
            var tempPath = SettingsPath + ".tmp";
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(Settings, JsonOptions));
            File.Move(tempPath, SettingsPath, overwrite: true);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public string GetModelDirectory()
    {
        var dir = Path.Combine(AppDataFolder, "models");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string GetDefaultOutputFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MeetingScribe");
}
