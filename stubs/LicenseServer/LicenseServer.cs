// Stand-in for MeetingScribe's licence server, which cannot be had here. It knows no keys, so it
// always refuses: POST /activate and POST /validate answer HTTP 403 with {"reason":"unknown_key"}.
// Run: dotnet run --project stubs/LicenseServer -- http://127.0.0.1:PORT/
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Starts listening on the prefix, e.g. http://127.0.0.1:5123/.</summary>
    public RefusingLicenseServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
            var known = context.Request.HttpMethod == "POST" && path is "/activate" or "/validate";
            var reply = known ? new { reason = "unknown_key" } : new { reason = "not_found" };
            Console.WriteLine($"{context.Request.HttpMethod} {path} -> {(known ? 403 : 404)}");
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            context.Response.StatusCode = known ? 403 : 404;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var server = new RefusingLicenseServer(prefix);
        Console.WriteLine($"Licence server stand-in (always refuses) on {prefix}; Ctrl+C to stop.");
        Thread.Sleep(Timeout.Infinite);
    }
}
