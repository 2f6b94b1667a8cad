/*
 * Runs AiSummaryService against AiStandInServer instances listening on free loopback ports.
 * StartServer starts a server and records it, so Dispose can stop every server the test started.
 * Each test builds an AiProviderConfig whose BaseUrl points at a live server, or at a port nobody
 * listens on, and checks the parsed summary, model detection, the no-model error, the connection
 * test or cancellation.
 */
using System.Net;
using System.Net.Sockets;
using AiServer;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>AiSummaryService against the local AI server stand-in on 127.0.0.1.</summary>
public class AiSummaryTests : IDisposable
{
    private const string Transcript = "We reviewed the budget. Anna will send the report by Friday. The launch moved to May.";
    private readonly AiSummaryService _service = new();
    private readonly List<AiStandInServer> _servers = [];

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port. Stopping the probe frees that port
    /// again, so a server can take it, or it can serve as a closed port when no server is started.
    /// </summary>
    private static string FreeUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Returns the URL without the trailing slash, which is the form BaseUrl gets, while the server
    /// is given the same URL with "/" appended.
    /// </summary>
    private string StartServer(bool noModelLoaded = false)
    {
        var url = FreeUrl();
        var server = new AiStandInServer(url + "/", noModelLoaded);
        server.Start();
        _servers.Add(server);
        return url;
    }

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so this stops only the
    /// servers that one test started.
    /// </summary>
    public void Dispose() => _servers.ForEach(s => s.Stop());

    /// <summary>
    /// Passes no output language and a progress handler that drops every report, for tests that
    /// check only the result or the exception.
    /// </summary>
    private Task<SummaryResult?> SummarizeAsync(AiProviderConfig provider, CancellationToken ct = default) =>
        _service.GenerateSummaryAsync(Transcript, provider: provider, outputLanguage: null, progress: new SyncProgress<string>(_ => { }), ct: ct);

    [Fact]
    public async Task LmStudioSummaryIsParsedIntoKeyPointsAndActionItems()
    {
        var reports = new List<string>();
        var provider = new AiProviderConfig { Type = AiProviderType.LMStudio, BaseUrl = StartServer() };

        var result = await _service.GenerateSummaryAsync(Transcript, provider: provider, outputLanguage: "English",
            progress: new SyncProgress<string>(reports.Add), ct: CancellationToken.None);

        Assert.NotNull(result);
        Assert.Contains("## Overview", result.Summary);
        Assert.Equal(["We reviewed the budget.", "The launch moved to May."], result.KeyPoints);
        Assert.Equal(["Anna will send the report by Friday."], result.ActionItems);
        // No Model is set on this LM Studio provider, so the result reports "default" as the model
        // used.
        Assert.Equal("default", result.ModelUsed);
        Assert.Equal(Loc.AiSummaryGenerated, reports[^1]);
    }

    [Fact]
    public async Task OllamaWithoutModelDetectsItFromTags()
    {
        var provider = new AiProviderConfig { Type = AiProviderType.Ollama, BaseUrl = StartServer() };

        var result = await SummarizeAsync(provider);

        Assert.Equal(AiStandInServer.ModelName, result!.ModelUsed);
        // Model detection also writes the found name back into the provider config passed in, not
        // only into the result.
        Assert.Equal(AiStandInServer.ModelName, provider.Model);
    }

    [Fact]
    public async Task ServerWithoutModelGivesNoModelLoaded()
    {
        var provider = new AiProviderConfig { Type = AiProviderType.Ollama, BaseUrl = StartServer(noModelLoaded: true) };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => SummarizeAsync(provider));

        Assert.Equal(string.Format(Loc.AiNoModelLoaded, provider.DisplayName), ex.Message);
    }

    [Fact]
    public async Task TestConnectionIsTrueAgainstServerAndFalseAgainstClosedPort()
    {
        var live = new AiProviderConfig { Type = AiProviderType.LMStudio, BaseUrl = StartServer() };
        // Nothing is started on this port, so the connection attempt is refused and the test gives
        // false.
        var closed = new AiProviderConfig { Type = AiProviderType.LMStudio, BaseUrl = FreeUrl() };

        Assert.True(await _service.TestConnectionAsync(live, CancellationToken.None));
        Assert.False(await _service.TestConnectionAsync(closed, CancellationToken.None));
    }

    [Fact]
    public async Task CancelEndsWithOperationCanceled()
    {
        // The token is cancelled before any request, so no server is needed.
        var provider = new AiProviderConfig { Type = AiProviderType.LMStudio, BaseUrl = FreeUrl() };

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException. new
        // CancellationToken(true) is already cancelled when it is created.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SummarizeAsync(provider, new CancellationToken(true)));
    }
}
