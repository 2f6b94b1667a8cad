using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>
/// settings.json is one file for the whole run: tests that write or remove it share the
/// "Settings" collection and delete it again when done.
/// </summary>
[Collection("Settings")]
public class SettingsTests
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingScribe", "settings.json");

    [Fact]
    public async Task SettingsAreSavedAndLoadedBackByANewService()
    {
        var service = new SettingsService();
        service.Settings.Theme = ThemeMode.Dark;
        service.Settings.AiProvider.Type = AiProviderType.Ollama;
        service.Settings.DiarizationThreshold = 0.6;
        service.Settings.WindowWidth = 1000;
        try
        {
            // View models call SaveAsync without awaiting it, so saves overlap.
            await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => service.SaveAsync()));

            var loaded = new SettingsService();
            await loaded.LoadAsync();

            Assert.Equal(ThemeMode.Dark, loaded.Settings.Theme);
            Assert.Equal(AiProviderType.Ollama, loaded.Settings.AiProvider.Type);
            Assert.Equal(0.6, loaded.Settings.DiarizationThreshold);
            Assert.Equal(1000, loaded.Settings.WindowWidth);
            var json = await File.ReadAllTextAsync(SettingsPath);
            Assert.Contains("\"Theme\": \"Dark\"", json);
            Assert.Contains("\"Type\": \"Ollama\"", json);
        }
        finally
        {
            File.Delete(SettingsPath);
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Theme\": \"Dark\", broken")]
    public async Task LoadKeepsDefaultsWhenTheFileIsMissingOrBroken(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            await File.WriteAllTextAsync(SettingsPath, content);
        }
        try
        {
            var service = new SettingsService();
            await service.LoadAsync();

            Assert.Equal(ThemeMode.System, service.Settings.Theme);
            Assert.Equal("large-v3-turbo", service.Settings.DefaultModel);
        }
        finally
        {
            // With no file written and no save before it, the folder may not exist.
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
        }
    }
}
