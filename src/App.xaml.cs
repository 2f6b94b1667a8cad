using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using MeetingScribe.Models;
using MeetingScribe.Services;
using MeetingScribe.ViewModels;
using Whisper.net.LibraryLoader;

namespace MeetingScribe;

public partial class App : Application
{
    private static IServiceProvider? _services;
    private static Window? _mainWindow;

    /// <summary>
    /// Throws instead of returning null so a resolve before the constructor finishes fails loudly.
    /// </summary>
    public static IServiceProvider Services => _services ?? throw new InvalidOperationException("Services not initialized");
    public static Window MainWindow => _mainWindow ?? throw new InvalidOperationException("MainWindow not initialized");

    public App()
    {
        InitializeComponent();

        // Log unhandled WinUI exceptions and unobserved task exceptions. A WinUI one is suppressed
        // once the window exists; before that it ends the process, so a failed launch leaves no
        // windowless process behind.
        UnhandledException += (_, e) => { Helpers.AppLog.Write($"[APP] Unhandled: {e.Exception}"); e.Handled = _mainWindow is not null; };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Helpers.AppLog.Write($"[APP] Unobserved: {e.Exception}"); e.SetObserved(); };

        // Native backend order: CUDA first, then the CPU builds as fallback.
        Whisper.net.LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = new()
        {
            RuntimeLibrary.Cuda, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx,
        };

        // Enable CUDA JIT kernel caching for faster first inference
        var cudaCache = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MeetingScribe", "cuda_cache");
        // CreateDirectory is a no-op when the folder exists, so this is safe on every launch; it
        // must run before the CUDA runtime loads so the cache path is usable.
        Directory.CreateDirectory(cudaCache);
        // Set before ConfigureServices and before any model load, because the CUDA runtime reads
        // these variables once when it initializes.
        Environment.SetEnvironmentVariable("CUDA_CACHE_PATH", cudaCache);
        Environment.SetEnvironmentVariable("CUDA_CACHE_DISABLE", "0");

        // Clear log and write startup diagnostics
        Helpers.AppLog.Clear();
        var exeDir = AppContext.BaseDirectory;
        Helpers.AppLog.Write($"[APP] BaseDirectory: {exeDir}");
        Helpers.AppLog.Write($"[APP] whisper.dll exists at root: {System.IO.File.Exists(System.IO.Path.Combine(exeDir, "whisper.dll"))}");
        Helpers.AppLog.Write($"[APP] ggml-cuda-whisper.dll exists at root: {System.IO.File.Exists(System.IO.Path.Combine(exeDir, "ggml-cuda-whisper.dll"))}");
        Helpers.AppLog.Write($"[APP] runtimes/cuda/win-x64/whisper.dll exists: {System.IO.File.Exists(System.IO.Path.Combine(exeDir, "runtimes", "cuda", "win-x64", "whisper.dll"))}");
        Helpers.AppLog.Write($"[APP] runtimes/win-x64/whisper.dll exists: {System.IO.File.Exists(System.IO.Path.Combine(exeDir, "runtimes", "win-x64", "whisper.dll"))}");
        // List all runtime DLL directories
        var runtimesBase = System.IO.Path.Combine(exeDir, "runtimes");
        if (System.IO.Directory.Exists(runtimesBase))
        {
            // Recursive listing logs every nested runtime folder that holds DLLs, including leaf
            // folders like cuda/win-x64.
            foreach (var rtDir in System.IO.Directory.GetDirectories(runtimesBase, "*", System.IO.SearchOption.AllDirectories))
            {
                var dllCount = System.IO.Directory.GetFiles(rtDir, "*.dll").Length;
                if (dllCount > 0)
                    Helpers.AppLog.Write($"[APP] {rtDir.Replace(exeDir, "")} → {dllCount} DLLs");
            }
        }
        else
        {
            Helpers.AppLog.Write("[APP] runtimes/ directory does NOT exist!");
        }
        // Add the base directory to PATH for native DLL resolution
        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Substring check on the whole PATH string, so a longer entry that merely contains the
        // base directory also counts as present and skips the prepend.
        if (!pathVar.Contains(exeDir, StringComparison.OrdinalIgnoreCase))
        {
            // Prepended rather than appended so DLLs shipped beside the executable win over
            // same-named copies elsewhere on PATH; this only affects this process and the children
            // it starts.
            Environment.SetEnvironmentVariable("PATH", exeDir + ";" + pathVar);
            Helpers.AppLog.Write("[APP] Added BaseDirectory to PATH for native DLL resolution");
        }

        _services = ConfigureServices();
    }

    /// <summary>
    /// async void is required by the override signature; an exception after an await here is routed
    /// to UnhandledException, which logs it and, as no window exists yet, lets it end the process.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Enable loopback exemption for packaged mode — needed for connecting to LM Studio / Ollama on localhost
        EnableLoopbackIfPackaged();

        // Load settings and apply language
        var settingsService = Services.GetRequiredService<ISettingsService>();
        await settingsService.LoadAsync();
        // Language must be set before MainWindow is built so its localized strings resolve in the
        // saved language.
        Helpers.Loc.Language = settingsService.Settings.AppLanguage;

        // Auto-set default AI provider to LM Studio on first run (no config yet)
        if (settingsService.Settings.AiProvider.Type == AiProviderType.Internal)
        {
            settingsService.Settings.AiProvider.Type = AiProviderType.LMStudio;
            // An existing BaseUrl is kept; only a blank one gets the local default.
            if (string.IsNullOrWhiteSpace(settingsService.Settings.AiProvider.BaseUrl))
                settingsService.Settings.AiProvider.BaseUrl = "http://localhost:1234";
            await settingsService.SaveAsync();
        }

        // MainWindow is only usable after this point; accessing App.MainWindow earlier throws.
        _mainWindow = new MainWindow();
        _mainWindow.Activate();

        // Apply theme to root content, not Window itself
        if (_mainWindow.Content is FrameworkElement rootContent)
        {
            // Any ThemeMode other than Light or Dark follows the system theme.
            rootContent.RequestedTheme = settingsService.Settings.Theme switch
            {
                ThemeMode.Light => ElementTheme.Light,
                ThemeMode.Dark => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
        }
    }

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Services (singletons - stateful)
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IGpuManagerService, GpuManagerService>();
        services.AddSingleton<ITranscriptionService, WhisperTranscriptionService>();
        services.AddSingleton<IMeetingLibraryService, MeetingLibraryService>();
        services.AddSingleton<IAudioRecorderService, AudioRecorderService>();
        services.AddSingleton<ILiveTranscriptionService, LiveTranscriptionService>();
        services.AddSingleton<IAiSummaryService, AiSummaryService>();
        services.AddSingleton<IDiarizationService, DiarizationService>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<IBatchTranscriptionService, BatchTranscriptionService>();
        services.AddSingleton<IUrlDownloadService, UrlDownloadService>();
        services.AddSingleton<IMeetingStatsService, MeetingStatsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IFFmpegSetupService, FFmpegSetupService>();

        // ViewModels
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<TranscriptionViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<RecordViewModel>();
        services.AddSingleton<LibraryViewModel>();
        // Transient so each opened meeting gets its own detail state; everything else is shared
        // for the app's lifetime.
        services.AddTransient<MeetingDetailViewModel>();
        services.AddSingleton<BatchViewModel>();
        services.AddSingleton<StatsViewModel>();

        // Singletons are created lazily on first resolve, not here.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// When packaged (MSIX), Windows blocks loopback traffic by default.
    /// This enables it for LM Studio / Ollama on localhost.
    /// </summary>
    private static void EnableLoopbackIfPackaged()
    {
        try
        {
            var package = Windows.ApplicationModel.Package.Current;
            // Package.Current throws when unpackaged; that is caught below, so the null check
            // covers only the packaged-but-null case.
            if (package is null) return;

            var familyName = package.Id.FamilyName;
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "CheckNetIsolation.exe",
                Arguments = $"LoopbackExempt -a -n=\"{familyName}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            // Bounded wait so a hung CheckNetIsolation cannot block launch longer than 3 seconds;
            // its result and exit code are not checked.
            proc?.WaitForExit(3000);
        }
        catch
        {
            // Not packaged or CheckNetIsolation not available — safe to ignore
        }
    }
}
